using System.Text.Json.Nodes;

namespace DallaFen.Tests;

public class PowerBITests
{
    const string Group = "https://app.powerbi.com/groups/0f5a3c1e-2b4d-4e6f-8a9b-1c2d3e4f5a6b/reports/";

    static JsonObject Report(string report, string password = "Stand-in-Pa55", string workspace = Group) => new()
    {
        ["ClientId"] = "ms-client-id", ["Login"] = "anna@contoso.example", ["Password"] = password, ["PageNumber"] = "",
        ["ReportURL"] = workspace + report + "/ReportSection"
    };

    [Fact]
    public async Task PowerBI_returns_the_report_then_its_snapshot_with_the_kept_token()
    {
        var first = await Site.Post("PowerBI.aspx", Report("8d7c6b5a-4e3f-4a2b-9c1d-0e1f2a3b4c5d"));
        Assert.Equal(("Sales overview", "BRILAREN_CONTENT/Connectors/PowerBI/Default.png"), ((string)first["items"][0]["ReportName"], (string)first["items"][0]["ReportPath"]));
        // The token kept in lastTime is still valid, so a wrong password is never sent to sign in.
        var again = Report("8d7c6b5a-4e3f-4a2b-9c1d-0e1f2a3b4c5d", "wrong");
        JsonObject snapshot = null;
        for (int i = 0; i < 40 && snapshot?["items"]?[0]?["IsPowerBISnap"]?.GetValue<bool>() != true; i++, await Task.Delay(500))
            snapshot = await Site.PostAgain("PowerBI.aspx", again, first);
        string path = (string)snapshot["items"][0]["ReportPath"];
        Assert.StartsWith("BRILAREN_CONTENT/Connectors/PowerBI/8d7c6b5a-4e3f-4a2b-9c1d-0e1f2a3b4c5d_", path);
        Assert.True(Site.HasDataFile(@"Connectors\\PowerBI\", path.Split('/').Last()));
        var unchanged = await Site.PostAgain("PowerBI.aspx", again, snapshot);
        Assert.Equal(path, (string)unchanged["items"][0]["ReportPath"]);
        Assert.Equal("true", (string)(await Site.PostAgain("PowerBI.aspx", again, unchanged))["noChanges"]);
    }

    [Fact]
    public async Task PowerBI_reads_a_report_of_my_workspace()
    {
        var answer = await Site.Post("PowerBI.aspx", Report("4e5f6a7b-8c9d-4e0f-a1b2-c3d4e5f6a7b8", workspace: "https://app.powerbi.com/groups/me/reports/"));
        Assert.Equal("My notes", (string)answer["items"][0]["ReportName"]);
    }

    [Fact]
    public async Task PowerBI_refuses_an_invalid_report_url()
    {
        Assert.Equal("Invalid report URL or page number.", (string)(await Site.Post("PowerBI.aspx", Report("x..y")))["message"]);
    }
}
