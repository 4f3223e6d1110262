using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaFen.Tests;

/// <summary>The running site on 127.0.0.1:8080, as a screen calls it.</summary>
static class Site
{
    static readonly HttpClient client = new() { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(2) };

    public static async Task<JsonObject> Get(string path) =>
        JsonNode.Parse(await client.GetStringAsync(path)).AsObject();

    public static async Task<JsonObject> Post(string path, object body)
    {
        var answer = await client.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return JsonNode.Parse(await answer.Content.ReadAsStringAsync()).AsObject();
    }

    /// <summary>Posts the body again with the answer's lastTime, as a screen polls.</summary>
    public static Task<JsonObject> PostAgain(string path, JsonObject body, JsonObject answer)
    {
        body["lastTime"] = (string)answer["lastTime"];
        return Post(path, body);
    }

    /// <summary>The repository's root folder, which holds run.sh.</summary>
    public static string Root()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "run.sh")))
            root = root.Parent;
        return root.FullName;
    }

    /// <summary>Whether the site saved a file in a folder of its DataPath (data/ beside web/); the
    /// site's folder names keep their backslashes, such as "Connectors\Monday".</summary>
    public static bool HasDataFile(string folder, string file) => File.Exists(Path.Combine(Root(), "data", folder, file));
}
