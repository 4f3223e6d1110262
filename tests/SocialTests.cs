using System.Text.Json.Nodes;

namespace DallaFen.Tests;

public class SocialTests
{
    static JsonObject Facebook(string page, string secret = "fb-app-secret") => new() { ["Key"] = "fb-app-id", ["Secret"] = secret, ["FacebookURL"] = page };
    static JsonObject Instagram(string user, string token = "ig-stand-in-token") => new() { ["accesstoken"] = token, ["userId"] = user, ["instagramPageId"] = "17841400123456" };
    static JsonObject Workplace(string group, string token = "wp-stand-in-token") => new() { ["AccessToken"] = token, ["WorkPlaceURL"] = group };
    static JsonObject X(string login, string secret = "x-api-secret") => new() { ["Login"] = login, ["Key"] = "x-api-key", ["Secret"] = secret };

    [Fact]
    public async Task Facebook_returns_the_pages_posts_cut_at_the_feed_limit()
    {
        var answer = await Site.Post("Facebook.aspx", Facebook("https://www.facebook.com/CityLibrary"));
        var items = answer["items"].AsArray();
        Assert.Equal(20, items.Count);
        Assert.All(items, i => Assert.Equal("City Library", (string)i["GroupName"]));
        Assert.Equal("<p>New books in the <em>crime</em> corner. #1</p>\n", (string)items[0]["Text"]);
        Assert.Equal("BRILAREN_CONTENT/Connectors/FaceBook/Group_CityLibrary/post1.jpg", (string)items[0]["AttachmentURL"]);
        Assert.True(Site.HasDataFile(@"Connectors\\FaceBook\/Group_CityLibrary", "post1.jpg"));
        Assert.Equal("", (string)items[1]["AttachmentURL"]);
        Assert.Equal("true", (string)(await Site.PostAgain("Facebook.aspx", Facebook("https://www.facebook.com/CityLibrary"), answer))["noChanges"]);
    }

    [Fact]
    public async Task Instagram_returns_the_users_media_without_downloading_videos()
    {
        var answer = await Site.Post("Instagram.aspx", Instagram("https://www.instagram.com/citylibrary/"));
        var items = answer["items"].AsArray();
        Assert.Equal("BRILAREN_CONTENT/Connectors/Instagram/citylibrary/9001.jpg", (string)items[0]["AttachmentURL"]);
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd") + " 08:15:00", (string)items[0]["CreatedAt"]);
        Assert.Equal(("VIDEO", ""), ((string)items[1]["AttachmentType"], (string)items[1]["AttachmentURL"]));
        Assert.Equal("BRILAREN_CONTENT/Connectors/Instagram/citylibrary/9003.png", (string)items[2]["AttachmentURL"]);
        Assert.True(Site.HasDataFile(@"Connectors\Instagram/citylibrary", "9003.png"));
    }

    [Fact]
    public async Task Workplace_returns_the_groups_posts_with_its_name()
    {
        var answer = await Site.Post("Workplace.aspx", Workplace("https://acme.workplace.com/groups/4455667788/"));
        var items = answer["items"].AsArray();
        Assert.Equal(["Facilities news"], items.Select(i => (string)i["GroupName"]).Distinct());
        Assert.Equal("BRILAREN_CONTENT/Connectors/WorkPlace/Group_4455667788/cafeteria.png", (string)items[0]["AttachmentURL"]);
        Assert.True(Site.HasDataFile(@"Connectors\\WorkPlace\/Group_4455667788", "cafeteria.png"));
        Assert.Equal("", (string)items[2]["AttachmentURL"]);
        Assert.Equal("true", (string)(await Site.PostAgain("Workplace.aspx", Workplace("4455667788"), answer))["noChanges"]);
    }

    [Fact]
    public async Task X_returns_the_users_posts_with_the_profile_image()
    {
        var answer = await Site.Post("Twitter.aspx", X("https://x.com/CityLibrary"));
        var first = answer["items"][0];
        Assert.Equal("Late opening tonight until 21:00.<br/>See you there! ", (string)first["TweetBody"]);
        Assert.Equal("Custom/Data/Connectors/Twitter/citylibrary/Profile/library_normal.png", (string)first["ProfileURL"]);
        Assert.True(Site.HasDataFile(@"Connectors\\Twitter\/citylibrary/Profile", "library_normal.png"));
        Assert.Equal(("photo", "Custom/Data/Connectors/Twitter/citylibrary/late-opening.jpg"), ((string)first["AttachmentType"], (string)first["AttachmentURL"]));
        Assert.Equal("", (string)answer["items"][2]["AttachmentURL"]);
        Assert.Equal(("Which opening hours suit you best?", ""), ((string)answer["items"][3]["TweetBody"], (string)answer["items"][3]["AttachmentType"]));
    }

    public static TheoryData<string, JsonObject, string> Refused => new()
    {
        { "Facebook.aspx", Facebook("x/../../CityLibrary"), "Invalid page name" },
        { "Workplace.aspx", Workplace("x/../../4455667788"), "Invalid group ID" },
        { "Instagram.aspx", Instagram("../x"), "Invalid User Id" },
        { "Twitter.aspx", X("City/../Library"), "Invalid UserName" },
        { "Facebook.aspx", Facebook("CityLibrary", secret: "wrong"), "(400) Bad Request" },
        { "Workplace.aspx", Workplace("4455667788", token: "wrong"), "Invalid OAuth access token" },
        { "Instagram.aspx", Instagram("citylibrary", token: "wrong"), "Invalid OAuth access token" },
        { "Twitter.aspx", X("CityLibrary", secret: "wrong"), "Unable to verify your credentials" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task Names_leaving_the_feed_folder_and_wrong_credentials_are_refused(string page, JsonObject body, string message)
    {
        Assert.Contains(message, (string)(await Site.Post(page, body))["message"]);
    }
}
