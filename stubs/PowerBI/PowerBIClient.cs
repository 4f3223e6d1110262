// Stand-in for the Power BI .NET SDK (Microsoft.PowerBI.Api), which the package registry does not
// serve. It holds only the members that PowerBI.aspx.cs calls, and makes the same REST calls.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.PowerBI.Api.Models;
using Microsoft.Rest;
using Newtonsoft.Json;

namespace Microsoft.PowerBI.Api
{
    public class PowerBIClient : IDisposable
    {
        readonly HttpClient http = new HttpClient();
        readonly Uri baseUri;
        readonly ServiceClientCredentials credentials;

        public PowerBIClient(Uri baseUri, ServiceClientCredentials credentials)
        {
            this.baseUri = baseUri;
            this.credentials = credentials;
            Reports = new ReportsOperations(this);
            Dashboards = new DashboardsOperations(this);
        }

        public ReportsOperations Reports { get; }
        public DashboardsOperations Dashboards { get; }

        internal async Task<T> SendAsync<T>(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, new Uri(baseUri, path));
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            await credentials.ProcessHttpRequestAsync(request, default).ConfigureAwait(false);
            var response = await http.SendAsync(request).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpOperationException("Operation returned an invalid status code '" + response.StatusCode + "'");
            return JsonConvert.DeserializeObject<T>(text);
        }

        public void Dispose() => http.Dispose();
    }

    /// <summary>The calls that reports and dashboards share, in a group or in My workspace.</summary>
    public abstract class GroupItemOperations
    {
        readonly PowerBIClient client;
        readonly string kind;
        internal GroupItemOperations(PowerBIClient client, string kind)
        {
            this.client = client;
            this.kind = kind;
        }

        protected Task<T> GetInGroupAsync<T>(Guid groupId, Guid id) =>
            client.SendAsync<T>(HttpMethod.Get, $"v1.0/myorg/groups/{groupId}/{kind}/{id}");

        protected Task<T> GetAsync<T>(Guid id) =>
            client.SendAsync<T>(HttpMethod.Get, $"v1.0/myorg/{kind}/{id}");

        public Task<EmbedToken> GenerateTokenInGroupAsync(Guid groupId, Guid id, GenerateTokenRequest request) =>
            client.SendAsync<EmbedToken>(HttpMethod.Post, $"v1.0/myorg/groups/{groupId}/{kind}/{id}/GenerateToken", request);

        public Task<EmbedToken> GenerateTokenAsync(Guid id, GenerateTokenRequest request) =>
            client.SendAsync<EmbedToken>(HttpMethod.Post, $"v1.0/myorg/{kind}/{id}/GenerateToken", request);
    }

    public class ReportsOperations : GroupItemOperations
    {
        internal ReportsOperations(PowerBIClient client) : base(client, "reports") { }
        public Task<Report> GetReportInGroupAsync(Guid groupId, Guid reportId) => GetInGroupAsync<Report>(groupId, reportId);
        public Task<Report> GetReportAsync(Guid reportId) => GetAsync<Report>(reportId);
    }

    public class DashboardsOperations : GroupItemOperations
    {
        internal DashboardsOperations(PowerBIClient client) : base(client, "dashboards") { }
        public Task<Dashboard> GetDashboardInGroupAsync(Guid groupId, Guid dashboardId) => GetInGroupAsync<Dashboard>(groupId, dashboardId);
        public Task<Dashboard> GetDashboardAsync(Guid dashboardId) => GetAsync<Dashboard>(dashboardId);
    }
}

namespace Microsoft.PowerBI.Api.Models
{
    public class GenerateTokenRequest
    {
        public GenerateTokenRequest(string accessLevel = null) => AccessLevel = accessLevel;
        [JsonProperty("accessLevel")] public string AccessLevel { get; set; }
    }

    public class EmbedToken
    {
        [JsonProperty("token")] public string Token { get; set; }
        [JsonProperty("expiration")] public DateTime Expiration { get; set; }
    }

    public class Report
    {
        [JsonProperty("embedUrl")] public string EmbedUrl { get; set; }
    }

    public class Dashboard
    {
        [JsonProperty("embedUrl")] public string EmbedUrl { get; set; }
    }
}
