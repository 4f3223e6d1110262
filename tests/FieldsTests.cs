namespace DallaFen.Tests;

public class FieldsTests
{
    [Theory]
    [InlineData("Facebook.aspx", "Facebook", "FacebookURL")]
    [InlineData("FlightStats.aspx", "FlightStats", "TimeWindowEnd")]
    [InlineData("FlightStats.ashx", "FlightStats", "ArrivalsOrDepartures")]
    [InlineData("CFFSwissRailway.aspx", "Swiss Railway", "stationCode")]
    [InlineData("Engage.aspx", "Engage", "GroupUrl")]
    [InlineData("Exchange.aspx", "Exchange", "TimeZone")]
    [InlineData("GoogleCalendar.aspx", "Google Calendar", "PrivateKey")]
    [InlineData("GoogleSheet.aspx", "Google Sheet", "CellRange")]
    [InlineData("Instagram.aspx", "Instagram", "instagramPageId")]
    [InlineData("MSExcel.aspx", "MS Excel", "FileUrl")]
    [InlineData("Monday.aspx", "Monday", "GroupName")]
    [InlineData("PowerBI.aspx", "Power BI", "ReportURL")]
    [InlineData("Twitter.aspx", "X", "Secret")]
    [InlineData("Workplace.aspx", "Workplace", "WorkPlaceURL")]
    public async Task Each_endpoint_describes_its_fields(string page, string title, string field)
    {
        var answer = await Site.Get(page + "?query=fields");
        Assert.Equal(title, (string)answer["title"]);
        Assert.Equal("success", (string)answer["status"]);
        Assert.Equal(900000, (int)answer["refresh"]);
        Assert.Contains(answer["fields"].AsArray(), f => (string)f["Id"] == field);
    }

    [Fact]
    public async Task A_missing_required_field_is_named_in_the_message()
    {
        var answer = await Site.Post("Monday.aspx", new { ApiKey = "key", Url = "https://x.monday.com/boards/1" });
        Assert.Contains("GroupName", (string)answer["message"]);
    }
}
