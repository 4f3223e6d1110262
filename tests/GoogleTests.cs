using System.Text.Json.Nodes;

namespace DallaFen.Tests;

public class GoogleTests
{
    const string Account = "screens@stand-in-project.iam.gserviceaccount.com";

    /// <summary>The test service account's private key, as a screen pastes it.</summary>
    static readonly string Key = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(Site.Root(), "stubs", "data", "google.json")))
        ["service_accounts"][Account]["private_key_for_screens"];

    static JsonObject Calendar(string key) => new() { ["URL"] = "team@contoso.example", ["ServiceAccount"] = Account, ["PrivateKey"] = key };

    static JsonObject Sheet(string file, string sheet, string range = "", string header = "") => new()
    {
        ["ServiceAccount"] = Account, ["PrivateKey"] = Key, ["FileUrl"] = "https://docs.google.com/spreadsheets/d/" + file + "/edit#gid=0",
        ["SheetName"] = sheet, ["CellRange"] = range, ["Header"] = header
    };

    [Fact]
    public async Task Calendar_returns_the_next_seven_days_events()
    {
        var answer = await Site.Post("GoogleCalendar.aspx", Calendar(Key.Replace("\n", "\\n")));
        var items = answer["items"].AsArray();
        Assert.Equal(["Design review", "Open house", "Town hall"], items.Select(i => (string)i["Title"]));
        Assert.Equal(DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd") + " 09:00:00", (string)items[0]["Start"]);
        Assert.Equal("marc@contoso.example,lea@contoso.example,", (string)items[0]["Attendees"]);
        Assert.Equal("true", (string)(await Site.PostAgain("GoogleCalendar.aspx", Calendar(Key), answer))["noChanges"]);
    }

    [Fact]
    public async Task Sheet_returns_the_rows_of_a_range_with_and_without_a_header()
    {
        var withHeader = await Site.Post("GoogleSheet.aspx", Sheet("1kS9bX-stand-in-menu", "Menu", header: "true"));
        Assert.Equal(["day", "dish", "price"], withHeader["model"].AsArray().Select(m => (string)m));
        Assert.Equal(["Monday", "Tuesday", "Thursday"], withHeader["items"].AsArray().Select(i => (string)i["day"]));
        Assert.Equal("", (string)withHeader["items"][1]["price"]);
        var plain = await Site.Post("GoogleSheet.aspx", Sheet("1kS9bX-stand-in-menu", "Menu", "A2:C3"));
        Assert.Equal(["Monday", "Tuesday"], plain["items"].AsArray().Select(i => (string)i["a"]));
    }

    [Fact]
    public async Task Sheet_reads_the_default_range_when_none_is_sent_and_keeps_numbers_as_they_are()
    {
        var body = Sheet("1kS9bX-stand-in-menu", "Specials", header: "true");
        body.Remove("CellRange");
        Assert.Equal("1.5", (string)(await Site.Post("GoogleSheet.aspx", body))["items"][0]["size"]);
    }

    public static TheoryData<JsonObject, string, string> Refused => new()
    {
        { Calendar("-----BEGIN PRIVATE KEY-----\\nnot a key\\n-----END PRIVATE KEY-----"), "GoogleCalendar.aspx", "Please check private key format" },
        { Sheet("1kS9bX-stand-in-private", "Sheet1"), "GoogleSheet.aspx", "Access denied. Ensure the file permissions allow access." },
        { Sheet("1kS9bX-stand-in-menu", "Nope"), "GoogleSheet.aspx", "Invalid request. Check the sheet name." },
        { Sheet("1kS9bX-stand-in-menu", "Menu", "A1:C101"), "GoogleSheet.aspx", "Please do not enter a row value higher than 100." },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task Bad_keys_sheets_and_ranges_are_refused(JsonObject body, string page, string message)
    {
        Assert.StartsWith(message, (string)(await Site.Post(page, body))["message"]);
    }
}
