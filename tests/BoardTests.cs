using System.Text.Json.Nodes;

namespace DallaFen.Tests;

public class BoardTests
{
    static JsonObject Flights(string direction, string key = "board-key-1", string window = "") => new()
    {
        ["Appkey"] = key, ["AppId"] = "board-app", ["AirportCode"] = "ZRH", ["TimeWindowEnd"] = window, ["ArrivalsOrDepartures"] = direction
    };

    [Fact]
    public async Task FlightStats_page_returns_the_departures_board_with_local_logos()
    {
        var answer = await Site.Post("FlightStats.aspx", Flights("Departures"));
        var items = answer["items"].AsArray();
        Assert.Equal(["LH 1191", "LX 318", "LX 1612"], items.Select(i => (string)i["flightNumber"]));
        Assert.Equal("BRILAREN_CONTENT/Connectors/FlightStats/Swiss.png", (string)items[1]["airlineLogoUrlPng"]);
        Assert.True(Site.HasDataFile(@"Connectors\FlightStats", "Swiss.png"));
        Assert.Equal("N/A", (string)items[0]["terminal"]);
        Assert.Equal("true", (string)(await Site.PostAgain("FlightStats.aspx", Flights("Departures"), answer))["noChanges"]);
    }

    [Fact]
    public async Task FlightStats_handler_takes_any_arr_value_for_arrivals()
    {
        var body = Flights("Arr");
        body.Remove("TimeWindowEnd");
        var answer = await Site.Post("FlightStats.ashx", body);
        Assert.All(answer["items"].AsArray(), i => Assert.Equal("ZRH", (string)i["destinationAirportCode"]));
        Assert.Equal("BRILAREN_CONTENT/Connectors/FlightStats/Edelweiss Air.png", (string)answer["items"][1]["airlineLogoUrlPng"]);
        Assert.Equal("true", (string)(await Site.PostAgain("FlightStats.ashx", body, answer))["noChanges"]);
    }

    [Fact]
    public async Task FlightStats_page_sends_a_set_time_window_and_takes_a_missing_one()
    {
        var body = Flights("Arrivals");
        body.Remove("TimeWindowEnd");
        Assert.Contains("LX 39", (await Site.Post("FlightStats.aspx", body))["items"].AsArray().Select(i => (string)i["flightNumber"]));
        Assert.DoesNotContain("LX 39", (await Site.Post("FlightStats.aspx", Flights("Arrivals", window: "1440")))["items"].AsArray().Select(i => (string)i["flightNumber"]));
    }

    [Fact]
    public async Task FlightStats_refuses_a_long_window_and_reports_a_wrong_key()
    {
        Assert.Contains("cannot exceed 1440", (string)(await Site.Post("FlightStats.aspx", Flights("Departures", window: "1441")))["message"]);
        Assert.Contains("Application is not authorized", (string)(await Site.Post("FlightStats.aspx", Flights("Departures", key: "wrong")))["message"]);
    }

    [Fact]
    public async Task Swiss_railway_returns_the_stations_next_trains()
    {
        var body = new JsonObject { ["apiKey"] = "Bearer ojp-stand-in-key", ["stationCode"] = "8503000", ["departer_arrival"] = "departure" };
        var answer = await Site.Post("CFFSwissRailway.aspx", body);
        var items = answer["items"].AsArray();
        Assert.Equal(50, items.Count);
        Assert.All(items, i => Assert.Equal("Zurich HB", (string)i["Origin"]));
        Assert.Contains(items, i => ((string)i["Mark"]).StartsWith("Delay 00:0"));
        Assert.Equal("true", (string)(await Site.PostAgain("CFFSwissRailway.aspx", body, answer))["noChanges"]);
    }

    [Fact]
    public async Task Swiss_railway_shows_a_single_train_in_swiss_time()
    {
        var body = new JsonObject { ["apiKey"] = "Bearer ojp-stand-in-key", ["stationCode"] = "8509999", ["departer_arrival"] = "departure" };
        var train = Assert.Single((await Site.Post("CFFSwissRailway.aspx", body))["items"].AsArray());
        var swissTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.Date.AddDays(1).AddHours(11), TimeZoneInfo.FindSystemTimeZoneById("Europe/Zurich"));
        Assert.Equal(swissTime.TimeOfDay.ToString(), (string)train["TimeTable"]);
        Assert.Equal("Tirano", (string)train["Destination"]);
    }

    static JsonObject Board(string group) => new()
    {
        ["ApiKey"] = "monday-stand-in-key", ["Url"] = "https://team.monday.com/boards/1234567890", ["GroupName"] = group
    };

    [Fact]
    public async Task Monday_returns_the_groups_items_with_status_colour_images()
    {
        var answer = await Site.Post("Monday.aspx", Board("This week"));
        Assert.DoesNotContain("Notes", answer["model"].AsArray().Select(m => (string)m));
        var first = answer["items"][0];
        Assert.Equal("Working on it", (string)first["Status"]);
        Assert.Equal("Marc Weber", (string)first["Last Updater"]);
        Assert.Equal("true", (string)answer["items"][1]["Checked"]);
        Assert.True(Site.HasDataFile(@"Connectors\Monday", "fdab3d.png"));
        Assert.Equal("true", (string)(await Site.PostAgain("Monday.aspx", Board("This week"), answer))["noChanges"]);
    }

    [Fact]
    public async Task Monday_reports_a_group_that_does_not_exist()
    {
        Assert.Equal("No group found with name Last year.", (string)(await Site.Post("Monday.aspx", Board("Last year")))["message"]);
    }
}
