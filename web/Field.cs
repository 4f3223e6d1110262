namespace DallaFen
{
    /// <summary>
    /// One input of a connector's settings form, as sent in the answer to "query=fields".
    /// </summary>
    public class Field
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Key { get; set; }
        public bool Optional { get; set; }
        public bool ReadOnly { get; set; }
    }
}
