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
}
