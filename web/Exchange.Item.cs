using System;

namespace DallaFen
{
    public partial class Exchange
    {
        /// <summary>
        /// One meeting of the feed; dates are in Utils.feedDateFormat and hours in "hh:mm tt".
        /// </summary>
        private class Item
        {
            public string Subject { get; set; }
            public string Start { get; set; }
            public string End { get; set; }
            public string StartHours { get; set; }
            public string EndHours { get; set; }
            public string Location { get; set; }
            public string Organizer { get; set; }
            public string Attendees { get; set; }
            public string Body { get; set; }
            public string TextBody { get; set; }

            /// <summary>
            /// The ticks of the start date and start time together, so that items sort by when
            /// they begin.
            /// </summary>
            public long GetCombinedTicks()
            {
                return DateTime.TryParse(Start + " " + StartHours, out DateTime start) ? start.Ticks : 0;
            }
        }
    }
}
