using System.Text.Json.Nodes;

namespace DallaFen.Tests;

public class MicrosoftTests
{
    static JsonObject SignIn(string password = "Stand-in-Pa55") => new()
    {
        ["ClientId"] = "ms-client-id", ["Login"] = "anna@contoso.example", ["Password"] = password
    };

    static JsonObject With(JsonObject body, string key, string value)
    {
        body[key] = value;
        return body;
    }

    static async Task<string[]> Subjects(JsonObject body) =>
        (await Site.Post("Exchange.aspx", body))["items"].AsArray().Select(i => (string)i["Subject"]).ToArray();

    [Fact]
    public async Task Exchange_returns_todays_meetings_with_series_expanded()
    {
        var answer = await Site.Post("Exchange.aspx", SignIn());
        var items = answer["items"].AsArray();
        Assert.Equal(["Company holiday planning", "Weekly planning", "Quarterly review", "Coffee break", "Coffee break"], items.Select(i => (string)i["Subject"]));
        Assert.Equal(("01:00 PM", "Anna Keller anna@contoso.example, Lea Brunner lea@contoso.example"), ((string)items[2]["StartHours"], (string)items[2]["Attendees"]));
        Assert.Equal(DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd"), (string)items[4]["Start"]);
        Assert.Equal("true", (string)(await Site.PostAgain("Exchange.aspx", SignIn(), answer))["noChanges"]);
        Assert.Equal(["Board meeting"], await Subjects(With(SignIn(), "Resource", "room-1@contoso.example")));
        Assert.Equal(["Fire drill"], await Subjects(With(SignIn(), "Resource", "room-3@contoso.example")));
    }

    [Fact]
    public async Task Exchange_keeps_a_weekly_series_to_its_days_and_reads_a_time_zone()
    {
        Assert.DoesNotContain("Sports club", await Subjects(SignIn()));
        var zoned = await Subjects(With(SignIn(), "TimeZone", "Europe/Zurich"));
        Assert.Contains("Company holiday planning", zoned);
        Assert.DoesNotContain("Sports club", zoned);
        Assert.Equal("Please pass valid timezone Id", (string)(await Site.Post("Exchange.aspx", With(SignIn(), "TimeZone", "Mars/Olympus")))["message"]);
    }

    [Fact]
    public async Task Exchange_dates_a_series_by_the_day_it_occurs_on_in_the_window()
    {
        var room = With(SignIn(), "Resource", "room-2@contoso.example");
        var items = (await Site.Post("Exchange.aspx", room))["items"].AsArray();
        Assert.Equal(DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd"), (string)items.Single(i => (string)i["Subject"] == "Team run")["Start"]);
        Assert.Single(await Subjects(With(room, "TimeZone", "Europe/Zurich")), "Desk duty");
        // A zone whose date is not the UTC date: tomorrow's in Kiritimati, yesterday's in Pago Pago.
        var (zone, days, series) = DateTime.UtcNow.Hour >= 10 ? ("Pacific/Kiritimati", 1, "Team run") : ("Pacific/Pago_Pago", -1, "Yoga");
        var zoned = (await Site.Post("Exchange.aspx", With(room, "TimeZone", zone)))["items"].AsArray();
        Assert.Equal(DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd"), (string)zoned.Single(i => (string)i["Subject"] == series)["Start"]);
    }

    [Fact]
    public async Task A_wrong_password_returns_the_sign_in_services_message()
    {
        Assert.Contains("AADSTS50126", (string)(await Site.Post("Exchange.aspx", SignIn("wrong")))["message"]);
    }

    static JsonObject Workbook(string file, string sheet, string range, string header) =>
        With(With(With(With(SignIn(), "FileUrl", file), "SheetName", sheet), "CellRange", range), "Header", header);

    [Fact]
    public async Task Excel_returns_the_rows_of_a_range_by_id_or_by_link()
    {
        var byId = await Site.Post("MSExcel.aspx", Workbook("5d3a1c2e-7b4f-4e8a-9c61-2f0d8b7a6e11", "Sheet1", "A1:D5", "true"));
        Assert.Equal(["name", "amount", "column3", "due"], byId["model"].AsArray().Select(m => (string)m));
        Assert.Equal(["Paper", "Ink", "Toner"], byId["items"].AsArray().Select(i => (string)i["name"]));
        var repeated = await Site.Post("MSExcel.aspx", Workbook("5d3a1c2e-7b4f-4e8a-9c61-2f0d8b7a6e11", "Sheet2", "A1:C2", "true"));
        Assert.Equal(["item", "dueDate", "column3"], repeated["model"].AsArray().Select(m => (string)m));
        var byLink = await Site.Post("MSExcel.aspx", Workbook("https://contoso.sharepoint.com/:x:/s/Team/ErotaLink", "Week", "", ""));
        Assert.Equal(10, byLink["model"].AsArray().Count);
        Assert.Equal(["Day", "Monday", "Tuesday"], byLink["items"].AsArray().Select(i => (string)i["a"]));
    }

    [Fact]
    public async Task Excel_refuses_a_range_past_row_100()
    {
        Assert.Equal("Please do not enter a row value higher than 100.", (string)(await Site.Post("MSExcel.aspx", Workbook("5d3a1c2e-7b4f-4e8a-9c61-2f0d8b7a6e11", "Sheet1", "A1:B101", "")))["message"]);
    }

    static JsonObject Engage(string url) => With(With(SignIn(), "AccessToken", "engage-stand-in-token"), "GroupUrl", url);

    [Fact]
    public async Task Engage_returns_the_groups_posts_from_two_pages_with_images()
    {
        var answer = await Site.Post("Engage.aspx", Engage("https://www.yammer.com/contoso.example/#/threads/inGroup?type=in_group&feedId=123456"));
        var items = answer["items"].AsArray();
        Assert.Equal(20, items.Count);
        Assert.DoesNotContain(items, i => ((string)i["Message"]).Contains("Thanks"));
        Assert.Equal("<p>Launch day is set (9002)</p>", (string)items[19]["Message"]);
        Assert.Equal("BRILAREN_CONTENT/Connectors/Engage/1500001/9025_launch-photo.png", (string)items[1]["Attachment"]);
        Assert.True(Site.HasDataFile(@"Connectors\Engage/1500001", "9025_launch-photo.png"));
        Assert.True(Site.HasDataFile(@"Connectors\Engage/1500001/Profiles", "1500002.png"));
        Assert.Equal("Invalid url", (string)(await Site.Post("Engage.aspx", Engage("https://example.com/nothing")))["message"]);
    }

    [Fact]
    public async Task Engage_keeps_a_post_whose_image_is_gone()
    {
        var answer = await Site.Post("Engage.aspx", Engage("https://www.yammer.com/contoso.example/#/threads/inGroup?type=in_group&feedId=654321"));
        Assert.Equal(["<p>Printer on floor 2 is down</p>", "<p>New coffee machine</p>"], answer["items"].AsArray().Select(i => (string)i["Message"]));
        Assert.Null(answer["items"][1]["Attachment"]);
    }
}
