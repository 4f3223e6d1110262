/*
 * Serves a Power BI connector endpoint. A request with query=fields gets the input field list. Any
 * other request sends a JSON body with credentials and a report URL; the code parses the URL into
 * type, id and workspace, gets an access token (reusing one stored in lastTime while it is valid),
 * then reads the report or dashboard and its dataset refresh history from the REST API. The
 * response points at the newest stored PNG snapshot, or a default image, and returns a new
 * lastTime string that the next poll uses to detect changes. When the current snapshot is missing,
 * a background task exports a PNG through the ExportTo API, polling the export status, or
 * screenshots the embedded report in a headless browser. GetFeeds sets the shared instance fields
 * reportType, reportId, result and errMsg before the other methods read them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net.Http.Headers;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using PuppeteerSharp;
using Microsoft.PowerBI.Api;
using Microsoft.PowerBI.Api.Models;
using Microsoft.Rest;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Web.Configuration;
using System.Security.Cryptography;
using System.Text;


namespace DallaFen
{
    public partial class PowerBI : System.Web.UI.Page
    {
        /// <summary>
        /// Wait in milliseconds between export status polls in CheckReportStatusAsync. With its
        /// count limit, a long export gets six waits of 20000 ms, about two minutes, before it is
        /// given up.
        /// </summary>
        private int reportTimeInterval = 20000;
        /// <summary>
        /// Sent to the client as the "refresh" value of the fields response; nothing in this class
        /// waits on it.
        /// </summary>
        public static int MinRefresh = 900000;
        /// <summary>
        /// When true, CaptureReportAsync downloads and launches a local headless browser; when
        /// false, it connects to the browser at wsEndpoint.
        /// </summary>
        private bool isOnPremise = true;
        /// <summary>
        /// Fixed delay in milliseconds between loading the embed page and taking the screenshot,
        /// which gives the embedded report time to render.
        /// </summary>
        private int BrowserLessreportTimeInterval = 20000;
        /// <summary>
        /// Disk folder for snapshots, Default.png and the per-report error logs; it is built from
        /// the DataPath app setting, and several methods create it if it is missing.
        /// </summary>
        private string path = System.Web.Configuration.WebConfigurationManager.AppSettings["DataPath"] + @"Connectors\\PowerBI\";
        /// <summary>
        /// Relative path put into Item.ReportPath for the client; file names found under path are
        /// appended to it.
        /// </summary>
        private string DataFeedPath = @"BRILAREN_CONTENT/Connectors/PowerBI";
        /// <summary>
        /// Base64 bytes that are written to Default.png whenever a report has no stored snapshot
        /// yet.
        /// </summary>
        private string base64Image = @"iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAACDElEQVRYw+2Wv2tTURTHPydNgxYhndok913EH0VEHMT+AboormIdXJx0VClIVUSJiDSCo0vHTv4FUhRUcNBVRDoEB735UdRFKmLT2OOQa708NH1oXjKYLxwe9/DO4XMf33fuhaH+d0m4sNYUgb0AqH4Gll2tsZ6kkbUmAnYFqRXn6tWt6jKx9Qlgyccj4Ly1JptwMzNB7RJwIUlRHCALjAFjiEwicgPV43uikiToNbpZ24nc3wDENQFUWnAwLQ9ktnaJHEBk3lozORiAjo4Bc9aa7YMCGAHOoXp2Z1QaGQQAwA7g+gYctdZIvwDeA18CPxjgDqq7+wXwDNUF4HsAMQ2UbVQa7wfAN6DiB8uv6SlyGpFL1ppc6h5wtcYHVK+g+jo2dC4CJ601mdRNmIM3wByqH4P0OKq3UD00U5iQVAHe1hqKyGNEKsBa4Icp4O7LbNagqqn+hs7V26guoLoIaABxBJGynxWpzgFcrbEK3Eb1eazHGUROpQ7gd+wQuYbquyC7DTjcFwDn6gq8AG4Cq/0cxSHEBiIPgPtAu9sBolBQ2BdE4Z8BPMQacA94+Kd38p3HLPA0iNmeAHiIT8BV4FWXz5sHikHkewbgtYzqZVRXeuGBNvA1iFYSU2bgCVD2EJu1fli0uvX83bV8Kkg1k1ytAWxUGgX2I/LzlGw2Xb263ulXDHsKVBlqKK8ftYSpfGcWzWQAAAAASUVORK5CYII=";
        /// <summary>
        /// Shared error text: the Utils request helpers write into it as an out argument, and
        /// GetReportById reads it after GetReportDataset or GetDatasetRefresh to choose its error
        /// response.
        /// </summary>
        private string errMsg = string.Empty;
        /// <summary>
        /// Prefix of the error log file, Log_&lt;reportId&gt;.json, which WriteErrLog overwrites
        /// and which the success paths delete.
        /// </summary>
        private string logFileName = "Log_";
        /// <summary>
        /// Remote browser endpoint used by CaptureReportAsync only when isOnPremise is false.
        /// </summary>
        private string wsEndpoint = "wss://production-sfo.browserless.io?token=YOUR_BROWSERLESS_TOKEN";
        /// <summary>
        /// Base address for every REST URL built here and for the PowerBIClient in GetEmbedConfig.
        /// </summary>
        private string apiUrl = "https://api.powerbi.com/";
        /// <summary>
        /// URL segment naming the item kind, such as "reports", "dashboards" or "rdlreports";
        /// GetFeeds sets it and the endpoint, export and embed choices depend on it.
        /// </summary>
        private string reportType = string.Empty;
        /// <summary>
        /// The one response dictionary for this request; each path adds its keys and returns it, so
        /// a key must not be added twice on the same path.
        /// </summary>
        Dictionary<string, object> result = new Dictionary<string, object>();
        /// <summary>
        /// Report id parsed from the URL; besides the method parameters it is read as a field by
        /// WriteErrLog for the log name, by WriteReport for cleanup patterns and by GetRenderHtml
        /// for the embed id.
        /// </summary>
        private string reportId = string.Empty;
        /// <summary>
        /// Set when an existing snapshot file is served or an export is written, and copied into
        /// Item.IsPowerBISnap so the client can tell a real snapshot from the default image.
        /// </summary>
        private bool isPowerBIImage;

        /// <summary>
        /// Answers either the field description request or a feed request; Utils.SendResponse
        /// writes the dictionary to the response.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
                return;
            }
            Utils.SendResponse(Response, GetFeeds(Request));
        }

        #region Private Methods

        /// <summary>
        /// Builds the field description response from the shared result dictionary: title, the
        /// input field list, the refresh value and a success status.
        /// </summary>
        private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {

            result.Add("title", "Power BI");
            result.Add("fields", GetInputFields());
            result.Add("refresh", MinRefresh);
            result.Add("status", "success");

            return result;
        }

        /// <summary>
        /// One list serves two uses: it is sent to the client as the form description, and GetFeeds
        /// validates the request JSON against it. PageNumber is the only optional field.
        /// </summary>
        private List<Field> GetInputFields()
        {
            return new List<Field> { new Field { Id = "Login", Title = "Login", Type = "text", Key = "", Optional = false, ReadOnly = true },
                                     new Field { Id = "Password", Title = "Password", Type = "password", Key = "", Optional = false, ReadOnly = true },
                                     new Field { Id = "ClientId", Title = "Client Id", Type = "text", Key = "", Optional = false, ReadOnly = true },
                                     new Field { Id = "ReportURL", Title = "URL", Type = "text", Key = "", Optional = false, ReadOnly = true },
                                     new Field { Id = "PageNumber", Title = "Page Number", Type = "text", Key = "", Optional = true , ReadOnly = true}

            };
        }
        /// <summary>
        /// Handles a feed request from start to end and always returns the result dictionary,
        /// either with report items or with a "message" describing the failure; exceptions become a
        /// DEBUG log plus a message.
        /// </summary>
        private Dictionary<string, object> GetFeeds(HttpRequest Request)
        {
            try
            {

                // The request body is the JSON object holding the field values and, after the
                // first poll, the lastTime string returned earlier.
                using (StreamReader sr = new StreamReader(Request.InputStream))
                {
                    dynamic data = JObject.Parse(sr.ReadToEnd());
                    List<Item> items = new List<Item>();

                    // Validation fills errMsg, which becomes the message in the else branch when a
                    // required property is absent or invalid.
                    if ((data != null && Utils.ValidateJsonProperties(data, GetInputFields(), out errMsg)))
                    {
                        // The type is the fourth URI segment; for a path such as
                        // /groups/G/reports/R/Page1 the segments are "/", "groups/", "G/",
                        // "reports/", "R/", "Page1", so the type is "reports".
                        reportType = ExtractTypeFromUrl(data.ReportURL.Value);
                        // The id is the text after "/<type>/": for reports it ends at the next
                        // '/', for other types at '?'. For /groups/G/reports/R/Page1 this gives
                        // "R"; for /groups/G/rdlreports/R?x=1 it gives "R".
                        reportId = data.ReportURL.Value.Split(new string[] { "/" + reportType + "/" }, StringSplitOptions.None)[1].Split(reportType == "reports" ? '/' : '?')[0];
                        // A URL containing "/me/" addresses the personal workspace, which has no
                        // group id in the API path.
                        var isLocalReport = data.ReportURL.Value.Contains("/me/");

                        // For group URLs the workspace id is the text between "/groups/" and the
                        // next '/', so /groups/G/reports/R gives "G".
                        string groupId = isLocalReport ? "MyWorkspace" : data.ReportURL.Value.Split(new string[] { "/groups/" }, StringSplitOptions.None)[1].Split('/')[0];
                        // Paginated reports are recognised by "rdlreports" in the URL; they are
                        // exported page by page and have no browser fallback.
                        bool isPaginatedReportFlag = data.ReportURL.Value.Contains("rdlreports");

                        // Base for all later REST calls, for example apiUrl +
                        // "v1.0/myorg/groups/G/" for a group report.
                        var powerBiURL = isLocalReport ? apiUrl + "v1.0/myorg/" : apiUrl + "v1.0/myorg/groups/" + groupId + "/";
                        // For paginated reports the page number (default "1"); it becomes part of
                        // snapshot file names.
                        string pageNumber = isPaginatedReportFlag ? string.IsNullOrEmpty(data.PageNumber.Value) ? "1" : data.PageNumber.Value : "";
                        // reportId and pageNumber are built into file names and Directory.GetFiles
                        // patterns, so characters invalid in file names and ".." are rejected
                        // before any disk access; an empty pageNumber passes.
                        if (!IsValidFileNamePart(reportId) || !IsValidFileNamePart(pageNumber))
                        {
                            result.Add("message", Utils.LimitErrMessageCount("Invalid report URL or page number."));
                            return result;
                        }
                        bool status = false;
                        string statusMessage = "";
                        string authToken = "";
                        // lastTime has the form
                        // refreshKey_reportKey_count_encryptedToken(embedToken(expiryTicks, as
                        // written by GetReportById.
                        if ((data.lastTime != null) && (data.lastTime.Value != null))
                        {



                            // Splitting on '_' puts the encrypted access token and the trailing
                            // embed parts in element 3; the text before the first '(' is the
                            // encrypted token alone.
                            string[] authArray = data.lastTime.Value.Split('_');
                            if (authArray.Length >= 4)
                            {
                                authToken = CryptoUtils.Decrypt(authArray[3].Split('(')[0]);
                                // The stored token is reused while it has not expired; otherwise
                                // a fresh token is requested with the stored credentials below.
                                if (!Utils.IsTokenExpired(authToken))
                                {
                                    // The same lastTime is passed on so GetReportById can compare
                                    // its keys and reuse the stored embed token.
                                    return GetReportById(authToken, groupId, items, reportId, pageNumber, isPaginatedReportFlag, powerBiURL, (string)data.lastTime, out status, out statusMessage);
                                }
                            }

                        }
                        // No usable stored token: a new one is requested for the Power BI API
                        // scope with the client id, login and password from the request; on
                        // failure errMsg carries the reason.
                        if ((Utils.GetAccessToken(data.ClientId.Value, data.Login.Value, data.Password.Value, out authToken, out errMsg, "https://analysis.windows.net/powerbi/api/.default")))
                        {
                            return GetReportById(authToken, groupId, items, reportId, pageNumber, isPaginatedReportFlag, powerBiURL, (string)data.lastTime, out status, out statusMessage);
                        }
                        else
                        {
                            result.Add("message", Utils.LimitErrMessageCount(errMsg));
                            return result;

                        }
                    }
                    else
                    {
                        // Reached when the body parsed to null or failed validation; errMsg holds
                        // the validation text.
                        result.Add("message", Utils.LimitErrMessageCount(errMsg));
                        return result;
                    }

                }


            }
            catch (HttpRequestException reqEx)
            {
                // Both catch blocks return the same shape: the exception text as a DEBUG log entry
                // and as the limited message.
                result.Add("logs", new Dictionary<string, object>() { { "DEBUG", reqEx.Message } });
                result.Add("message", Utils.LimitErrMessageCount(reqEx.Message));
                return result;
            }
            catch (Exception ex)
            {
                result.Add("logs", new Dictionary<string, object>() { { "DEBUG", ex.Message } });
                result.Add("message", Utils.LimitErrMessageCount(ex.Message));
                return result;
            }
        }

        /// <summary>
        /// Builds the feed for one report or dashboard: reads its metadata, picks the snapshot to
        /// show, checks the dataset refresh history, manages the embed token, compares with
        /// lastTime to report changes, and starts a background export when the current snapshot is
        /// missing. status and statusMessage mirror the outcome for the caller.
        /// </summary>
        private Dictionary<string, object> GetReportById(string accessToken, string workspaceId, List<Item> items, string reportId, string pageNumber, bool isPaginatedReportFlag, string powerBiURL, string lastTime, out bool status, out string statusMessage)
        {
            status = false;
            statusMessage = string.Empty;
            try
            {
                string uri = string.Empty;
                Dictionary<string, string> headers = new Dictionary<string, string>
                    {

                        {"Authorization", "Bearer "+ accessToken }
                    };
                // Dashboards are read through their tiles, because GetReportDataset takes the
                // report, embed URL and dataset of the single tile.
                if (reportType == "dashboards")
                {
                    uri = string.Format("{0}dashboards/{1}/tiles", powerBiURL, reportId);

                }
                else
                {
                    // Paginated reports are fetched through the reports endpoint, so "rdlreports"
                    // and "reports" both give "{base}reports/{id}"; any other type is used as the
                    // path segment itself.
                    uri = reportType.IndexOf("rdlreports") >= 0
                                               ? string.Format("{0}reports/{1}", powerBiURL, reportId)
                                               : string.Format("{0}{1}/{2}", powerBiURL, reportType, reportId);

                }
                string reportName, reportDataSetId, embedUrl, datasetReportId;
                bool isReportValid;
                // On failure isReportValid stays false and errMsg holds the reason; for a
                // dashboard datasetReportId is the id of the tile's report.
                GetReportDataset(uri, headers, out datasetReportId, out embedUrl, out reportDataSetId, out reportName, out isReportValid);

                if (isReportValid)
                {


                    string fileEndDateTime;
                    string reportPath = "";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    // Picks the newest file by creation time. Paginated reports match
                    // "<id>_<page>*" so each page keeps its own snapshot; other reports have an
                    // empty pageNumber and match "<id>*".
                    var newestSnapshot = string.IsNullOrEmpty(pageNumber) ? Directory.GetFiles(path, reportId + "*").OrderByDescending(d => new FileInfo(d).CreationTime).FirstOrDefault() :
                                                                   Directory.GetFiles(path, reportId + "_" + pageNumber + "*").OrderByDescending(d => new FileInfo(d).CreationTime).FirstOrDefault();
                    FileInfo file = string.IsNullOrEmpty(newestSnapshot) ? null : new FileInfo(newestSnapshot);

                    // The part before the first '_' must equal the id exactly, so a file named
                    // like "R_1700000000.png" is served for report "R", while a file that only
                    // starts with "R" falls back to the default image.
                    if (file != null && file.Name.Split('_')[0] == reportId)
                    {
                        reportPath = DataFeedPath + "/" + file.Name;
                        isPowerBIImage = true;
                    }
                    else
                    {
                        // The default image is rewritten on every such request and then returned
                        // under DataFeedPath, like a real snapshot.
                        reportPath = path + "/Default.png";
                        File.WriteAllBytes(reportPath, Convert.FromBase64String(base64Image));
                        reportPath = DataFeedPath + "/" + "Default.png";
                    }



                    string reportFormat = ".png";
                    bool fileExists = false;
                    string refreshCount = "";
                    List<RefreshList> refreshLists = new List<RefreshList>();
                    // status becomes true when the refresh history request succeeds;
                    // fileEndDateTime is the Unix-seconds end time of the chosen refresh, or "1"
                    // when there is none.
                    GetDatasetRefresh(datasetReportId, reportDataSetId, reportFormat, powerBiURL, headers, isPaginatedReportFlag, pageNumber, out status, out statusMessage, out fileEndDateTime, out fileExists, out refreshLists);
                    // Paginated reports continue even when their refresh history could not be
                    // read; other reports need a readable history.
                    if (status || reportType == "rdlreports")
                    {

                        var tokenExpiredTime = "";
                        var embedToken = "";
                        var embedDetail = new List<string>();
                        // Expected snapshot name for the current refresh, for example
                        // R_1700000000.png; if it is absent, a new export is started below.
                        string imagesPath = Path.Combine(path, reportId + "_" + fileEndDateTime + ".png");
                        // Only non-paginated items get an embed token, because only they can fall
                        // back to the browser capture.
                        if (reportType != "rdlreports")
                        {
                            if (lastTime != null)
                            {
                                // Splitting the stored lastTime on '(' gives [keys and encrypted
                                // token, embed token, expiry ticks].
                                var lastTimeParts = lastTime.Split(new char[] { '(' });
                                embedToken = lastTimeParts[1];
                                tokenExpiredTime = lastTimeParts[2];
                                var currentTimeTick = DateTime.UtcNow.Ticks;
                                // The embed token is regenerated once the current time is less
                                // than a minute before the stored expiry.
                                if (((currentTimeTick + TimeSpan.TicksPerMinute) > Convert.ToInt64(tokenExpiredTime)))
                                {
                                    // GetEmbedConfig returns [embedUrl, token, expiry ticks] or
                                    // null; "MyWorkspace" maps to Guid.Empty, and an id that is
                                    // not a GUID throws here and is caught below.
                                    embedDetail = GetEmbedConfig(accessToken, workspaceId == "MyWorkspace" ? Guid.Empty : Guid.Parse(workspaceId), Guid.Parse(reportId));
                                    if (embedDetail == null)
                                    {
                                        result.Add("message", Utils.LimitErrMessageCount("Unable to generate embedded token"));
                                        return result;
                                    }
                                    embedToken = embedDetail[1];
                                    tokenExpiredTime = embedDetail[2];

                                }
                                else { embedDetail.Add(embedUrl.ToString()); embedDetail.Add(embedToken); }
                            }
                            else
                            {
                                // First poll without lastTime: an embed token is always generated.
                                embedDetail = GetEmbedConfig(accessToken, workspaceId == "MyWorkspace" ? Guid.Empty : Guid.Parse(workspaceId), Guid.Parse(reportId));
                                if (embedDetail == null)
                                {
                                    result.Add("message", Utils.LimitErrMessageCount("Unable to generate embedded token"));
                                    return result;
                                }
                                embedToken = embedDetail[1];
                                tokenExpiredTime = embedDetail[2];
                            }
                        }

                        items.Add(new Item { ReportName = reportName, ReportPath = reportPath, IsPowerBISnap = isPowerBIImage });
                        // Both keys are short forms of serialized JSON, so a new refresh entry or
                        // a different item path changes them; refreshKey is empty when the dataset
                        // has no refreshes.
                        var refreshKey = refreshLists.Count == 0 ? "" : Utils.GetShortRepresentation(JsonConvert.SerializeObject(refreshLists));
                        var reportKey = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
                        if ((refreshLists != null) && (refreshLists.Count > 0))
                        {
                            refreshCount = refreshLists.Count.ToString();
                        }
                        // Matching refresh and report keys mean neither the refresh history nor
                        // the served snapshot changed since the last poll.
                        if ((lastTime != null) && (refreshKey == lastTime.Split('_')[0]) && (reportKey == lastTime.Split('_')[1]))
                        {
                            // After a change the count is stored, for example "3". The next
                            // unchanged poll still sends the items and stores "0"; after that "0"
                            // no longer equals "3", so later polls answer noChanges until
                            // something changes again.
                            if (lastTime.Split('_')[2] == refreshCount)
                            {
                                result.Add("model", Utils.GetProperties<Item>());
                                result.Add("items", items);
                                // Count "0" marks that the items for this state have been resent
                                // once.
                                result.Add("lastTime", refreshKey + "_" + reportKey + "_0_" + CryptoUtils.Encrypt(accessToken) + "(" + embedToken + "(" + tokenExpiredTime);
                                return result;
                            }
                            else
                            {
                                // No items are sent; the client keeps what it already shows.
                                result.Add("noChanges", "true");
                                result.Add("status", "success");
                                if (Utils.isDebug)
                                {
                                    result.Add("logs", new Dictionary<string, object>() { { "DEBUG", "No change in the feed" } });
                                }
                                return result;
                            }

                        }
                        else
                        {

                            result.Add("model", Utils.GetProperties<Item>());
                            result.Add("items", items);
                            // The last background error for this report, if any, is passed back to
                            // the client as a DEBUG log.
                            var filePath = Path.Combine(path, logFileName + reportId + ".json");
                            if (File.Exists(filePath))
                            {
                                var jsonText = File.ReadAllText(filePath);
                                result.Add("logs", new Dictionary<string, object>() { { "DEBUG", jsonText } });
                            }
                            // Example: refreshKey "a", reportKey "b" and 3 refreshes give
                            // "a_b_3_<encrypted token>(<embed token>(<ticks>"; with no refreshes
                            // the keys are left empty, giving "__0_...".
                            if (!string.IsNullOrEmpty(refreshKey))
                            {
                                result.Add("lastTime", refreshKey + "_" + reportKey + "_" + refreshCount + "_" + CryptoUtils.Encrypt(accessToken) + "(" + embedToken + "(" + tokenExpiredTime);

                            }
                            else { result.Add("lastTime", "__0_" + CryptoUtils.Encrypt(accessToken) + "(" + embedToken + "(" + tokenExpiredTime); }

                            result.Add("status", "success");
                            // The export runs in the background and this response returns first,
                            // so a new snapshot shows up on a later poll. Paginated reports are
                            // exported on every changed poll because their file names carry a tick
                            // stamp rather than the refresh time.
                            if (!(File.Exists(imagesPath)) || reportType == "rdlreports")
                            {
                                Task.Run(() => GetReportFile(reportId, pageNumber, isPaginatedReportFlag, powerBiURL, headers,
                                    items, fileExists, reportFormat, fileEndDateTime, accessToken, workspaceId
                                    , embedDetail));
                            }
                            status = true;
                            statusMessage = "Report list fetched successfully";
                            return result;
                        }

                    }
                    else
                    {
                        // A "429" in errMsg means the service throttled the refresh request; that
                        // text is passed on instead of the refresh-history message.
                        if (errMsg.Contains("429"))
                        {
                            result.Add("message", Utils.LimitErrMessageCount(errMsg));
                            return result;
                        }
                        status = false;
                        statusMessage = "Reports without a dataset refresh history are not allowed.";
                        result.Add("message", Utils.LimitErrMessageCount(statusMessage));
                        return result;
                    }
                }
                else
                {
                    // A report that the service no longer finds removes every stored snapshot
                    // whose name starts with its id; any other failure keeps them.
                    var images = Directory.GetFiles(path, reportId + "*");
                    if (images.Length >= 1 && errMsg.StartsWith("404"))
                    {
                        foreach (String file in images) { File.Delete(file); }
                    }
                    // The response still reports success, with one empty item and the error
                    // message, so the client stops showing the report.
                    items.Add(new Item { ReportName = "", ReportPath = "", IsPowerBISnap = isPowerBIImage });
                    status = false;
                    statusMessage = errMsg;
                    result.Add("model", Utils.GetProperties<Item>());
                    result.Add("items", items);
                    result.Add("status", "success");
                    result.Add("message", Utils.LimitErrMessageCount(errMsg));
                    return result;
                }

            }
            catch (Exception ex)
            {
                // Any exception here, including an invalid GUID, becomes the message in the shared
                // result.
                errMsg = ex.Message;
                result.Add("message", Utils.LimitErrMessageCount(errMsg));
                return result;
            }
        }


        /// <summary>
        /// Reads id, embed URL, dataset id and name from the report or dashboard endpoint into the
        /// out parameters; isvalid is true only when the request succeeds and, for dashboards,
        /// exactly one tile exists.
        /// </summary>
        private void GetReportDataset(string uri, Dictionary<string, string> headers, out string report_id, out
            string embedUrl, out string dataset_id, out string report_name, out bool isvalid)
        {
            report_id = string.Empty;
            embedUrl = string.Empty;
            dataset_id = string.Empty;
            report_name = string.Empty;
            isvalid = false;


            try
            {
                string returnData;
                if (Utils.SendRequest(HttpMethod.Get, uri, out returnData, out errMsg, null, content: "", headers, null, null))
                {
                    var res = JObject.Parse(returnData);
                    if (reportType == "dashboards")
                    {
                        JToken tiles = res["value"];
                        // A dashboard is accepted only with exactly one tile; that tile supplies
                        // the report id, embed URL, dataset id and title.
                        if (((JArray)tiles).Count == 1)
                        {

                            report_id = tiles[0]["reportId"]?.ToString();
                            embedUrl = tiles[0]["embedUrl"]?.ToString();
                            dataset_id = tiles[0]["datasetId"]?.ToString();
                            report_name = tiles[0]["title"]?.ToString();
                            isvalid = true;
                        }
                        else { isvalid = false; errMsg = "Only one report is allowed per dashboard."; }
                    }
                    else
                    {
                        // For reports the fields come straight from the report object; a missing
                        // property gives null rather than an exception.
                        report_id = res["id"]?.ToString();
                        embedUrl = res["embedUrl"]?.ToString();
                        dataset_id = res["datasetId"]?.ToString();
                        report_name = res["name"]?.ToString();
                        isvalid = true;
                    }
                }
            }
            catch (Exception ex)
            {
                isvalid = false;
                errMsg = ex.Message;
            }
        }

        /// <summary>
        /// Produces the snapshot file in the background. It first asks the export API for a PNG;
        /// when the export request is refused for a non-paginated report, it screenshots the
        /// embedded report instead. Errors never reach the client directly; they go to the log
        /// file.
        /// </summary>
        private async void GetReportFile(string reportid, string pageNumber, bool isPaginatedReportFlag, string powerBiURL, Dictionary<string, string> headers,
            List<Item> items, bool fileExists, string reportFormat, string fileEndDateTime, string accessToken, string workspaceId
            , List<string> embedDetail)
        {
            try
            {
                string uri = string.Format("{0}reports/{1}/ExportTo", powerBiURL, reportid);
                // Paginated exports set StartPage and EndPage to the same value, so one page
                // becomes one image.
                var paginatedExportSettings = new
                {
                    format = "IMAGE",
                    paginatedReportConfiguration = new
                    {
                        formatSettings = new { OutputFormat = "PNG", StartPage = pageNumber, EndPage = pageNumber }
                    }
                };
                // Non-paginated reports are exported as PNG with the en-us locale.
                var reportExportSettings = new
                {
                    format = "PNG",
                    powerBIReportConfiguration = new { locale = "en-us" }
                };
                // Examples: paginated page "2" gives "R_2_<current ticks>.png"; a report with
                // refresh time 1700000000 gives "R_1700000000.png".
                string exportFileName = isPaginatedReportFlag ? pageNumber + "_" + DateTime.UtcNow.Ticks : fileEndDateTime;
                string fileName = reportid + "_" + exportFileName + reportFormat;




                if (!string.IsNullOrEmpty(reportid))
                {
                    var body = isPaginatedReportFlag ? JsonConvert.SerializeObject(paginatedExportSettings) : JsonConvert.SerializeObject(reportExportSettings);

                    using (var client = new HttpClient())
                    {
                        // Reuses the bearer token from the headers dictionary by removing its
                        // "Bearer " prefix.
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", headers["Authorization"].Replace("Bearer ", ""));
                        HttpResponseMessage response = client.PostAsync(uri, new StringContent(body, System.Text.Encoding.UTF8, "application/json")).GetAwaiter().GetResult();

                        if (response.IsSuccessStatusCode)
                        {

                            string returnData = response.Content.ReadAsStringAsync().Result;
                            if (returnData != null)
                            {
                                dynamic res = JsonConvert.DeserializeObject(returnData);
                                // The export job id, used both for polling the job status and for
                                // downloading the file.
                                string exportId = res.GetValue("id").ToString(); //Image ExportId
                                if (!string.IsNullOrEmpty(exportId))
                                {

                                    // The file is downloaded only after the job reports Succeeded;
                                    // a failed or timed-out job leaves the old snapshot in place.
                                    if ((await CheckReportStatusAsync(reportid, powerBiURL, headers, exportId)))
                                    {
                                        WriteReport(reportid, powerBiURL, headers, exportId, fileName, pageNumber);
                                        return;
                                    }
                                }
                            }
                        }
                        else if (!isPaginatedReportFlag)
                        {
                            // The browser fallback needs the embed URL and the embed token, which
                            // are the first two entries in both shapes of embedDetail.
                            if ((embedDetail != null) && (embedDetail.Count > 1))
                            {
                                await CaptureReportAsync(embedDetail[0], embedDetail[1], Path.Combine(path, fileName), reportid, pageNumber);
                                return;
                            }
                        }
                        else { WriteErrLog("Error exporting report: " + response.Content.ReadAsStringAsync().Result); }

                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the export or the capture end up in Log_<id>.json, which the
                // next feed response returns as a DEBUG log.
                WriteErrLog(ex.Message);
            }

        }

        /// <summary>
        /// Polls the export job recursively: each Running or NotStarted answer waits
        /// reportTimeInterval and calls again with count + 1.
        /// </summary>
        private async Task<bool> CheckReportStatusAsync(string reportId, string powerBiURL, Dictionary<string, string> headers, string exportId, int count = 0)
        {
            try
            {
                // Calls with count 0 to 5 each query the job; the seventh call, with count 6,
                // gives up and logs.
                if (count > 5)
                {
                    WriteErrLog("The file size is too large to generate a snapshot.");
                    return false;
                }

                string uri = powerBiURL + "reports" + "/" + reportId + "/" + "exports" + "/" + exportId;
                string returnData;
                if (Utils.SendRequest(HttpMethod.Get, uri, out returnData, out errMsg, null, content: "", headers, null, null))
                {
                    dynamic res = JsonConvert.DeserializeObject(returnData);
                    // Running and NotStarted keep polling; Succeeded returns true; any other
                    // status, or a failed request, ends with false.
                    var jobStatus = res.GetValue("status").ToString();
                    if ((jobStatus == "Running") || (jobStatus == "NotStarted"))
                    {
                        await Task.Delay(reportTimeInterval);
                        return await CheckReportStatusAsync(reportId, powerBiURL, headers, exportId, count + 1);
                    }
                    else if (jobStatus == "Succeeded")
                    {
                        return true;
                    }
                }
                else
                {
                    WriteErrLog("Error in sending request: " + errMsg);
                }

            }
            catch (Exception ex)
            {
                WriteErrLog(ex.Message);

            }
            return false;
        }


        /// <summary>
        /// Downloads the finished export file and stores it under fileName, first deleting one
        /// older snapshot and the error log.
        /// </summary>
        private void WriteReport(string reportid, string powerBiURL, Dictionary<string, string> headers, string exportId
            , string fileName, string pageNumber)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                using (var client = new HttpClient())
                {
                    // The download address of a finished export:
                    // reports/{id}/exports/{exportId}/file under the base URL.
                    string fileURL = powerBiURL + "reports" + "/" + reportid + "/" + "exports" + "/" + exportId + "/" + "file";
                    client.BaseAddress = new Uri(powerBiURL);
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("image/png"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", headers["Authorization"].Replace("Bearer ", ""));
                    HttpResponseMessage response = client.GetAsync(fileURL).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var responseData = response.Content.ReadAsStreamAsync().Result;

                        // An empty response body writes nothing, so the current snapshot stays.
                        if (responseData.Length > 0)
                        {
                            string deleteFile = string.Empty;
                            // Skip(1) picks the second newest existing file before the new one is
                            // written. With files A (newest) and B, B is deleted, the new file C
                            // is written, and A and C remain.
                            if (reportType == "rdlreports")
                            {
                                deleteFile = Directory.GetFiles(path, reportId + "_" + pageNumber + "*").OrderByDescending(d => new FileInfo(d).CreationTime).Skip(1).FirstOrDefault();
                            }
                            else
                            {
                                deleteFile = Directory.GetFiles(path, reportId + "*").OrderByDescending(d => new FileInfo(d).CreationTime).Skip(1).FirstOrDefault();
                            }

                            if (!string.IsNullOrEmpty(deleteFile))
                            {
                                File.Delete(deleteFile);
                            }
                            // A successful download clears the stored error so it is not reported
                            // again.
                            string filePath = Path.Combine(path, logFileName + reportId + ".json");
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }
                            using (var fileStream = File.Create(Path.Combine(path, fileName)))
                            {
                                responseData.CopyToAsync(fileStream).GetAwaiter().GetResult();
                            }
                        }
                    }
                    else
                    {
                        // The service answers an out-of-range page number with this exception
                        // text, so it is logged as an invalid page number.
                        if (response.Content.ReadAsStringAsync().Result.Contains("ArgumentOutOfRangeException"))
                        { WriteErrLog("Please enter valid report page number"); }
                        else
                        { WriteErrLog(response.Content.ReadAsStringAsync().Result); }
                    }
                }
                isPowerBIImage = true;
            }
            catch (Exception ex)
            {
                WriteErrLog(ex.Message);

            }
        }

        /// <summary>
        /// Reads the dataset refresh history. On success refreshStatus is true, refreshLists holds
        /// the entries and fileDateTime the Unix seconds of the chosen end time; fileExists tells
        /// whether a snapshot with that name is already on disk.
        /// </summary>
        private void GetDatasetRefresh(string reportid, string datasetId, string reportFormat, string powerBiURL, Dictionary<string, string> headers, bool isPaginatedReportFlag,
            string pageNumber, out bool refreshStatus, out string errorMessage, out string fileDateTime, out bool fileExists, out List<RefreshList> refreshLists)
        {
            errorMessage = "";
            refreshStatus = false;
            // "1" is the file time used when no refresh end time is known.
            fileDateTime = "1";
            fileExists = false;
            refreshLists = new List<RefreshList>();
            string uri = powerBiURL + "datasets" + "/" + datasetId + "/refreshes";
            try
            {
                string returnData;
                if (Utils.SendRequest(HttpMethod.Get, uri, out returnData, out errMsg, null, content: "", headers, null, null))
                {
                    refreshStatus = true;
                    dynamic res = JsonConvert.DeserializeObject(returnData);
                    refreshLists = JsonConvert.DeserializeObject<List<RefreshList>>(res.GetValue("value").ToString());
                    // First guess: the latest end time in the list, for example an end time of
                    // 2023-11-14 22:13:20 UTC gives "1700000000".
                    fileDateTime = (refreshLists.Count > 0) ? ((DateTimeOffset)refreshLists.OrderByDescending(x => x.endTime).ToList()[0].endTime).ToUnixTimeSeconds().ToString() : "1";
                    // When a completed refresh exists, the first one in the returned order
                    // overrides that guess.
                    var lastCompleted = (refreshLists == null ? null : refreshLists.FirstOrDefault(x => x.status == "Completed"));

                    if (lastCompleted != null)
                    {
                        var reportUnixTimeSeconds = ((DateTimeOffset)lastCompleted.endTime).ToUnixTimeSeconds();
                        fileDateTime = reportUnixTimeSeconds.ToString();
                        // Paginated snapshots are looked up by page number, other reports by the
                        // refresh time.
                        string snapshotName = isPaginatedReportFlag ? pageNumber : fileDateTime;
                        if (File.Exists(path + "\\" + reportid + "_" + snapshotName + reportFormat))
                        {
                            errorMessage = errMsg;
                            fileExists = true;
                        }
                    }
                    return;
                }
                else
                {
                    errorMessage = errMsg;
                }

            }
            catch (Exception ex)
            {
                // An exception leaves refreshStatus false, and the caller then decides from
                // errMsg.
                errMsg = ex.Message;
            }
        }

        /// <summary>
        /// Keeps only the last error per report: each call overwrites Log_&lt;reportId&gt;.json.
        /// </summary>
        private void WriteErrLog(string msg)
        {
            string filePath = Path.Combine(path, logFileName + reportId + ".json");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            File.WriteAllText(filePath, msg);

        }

        /// <summary>
        /// Returns [embedUrl, embed token, expiry ticks] for the report or dashboard, or null after
        /// logging when any call fails.
        /// </summary>
        private List<string> GetEmbedConfig(string accessToken, Guid workspaceId, Guid reportId)
        {
            try
            {
                using (var client = new PowerBIClient(new Uri(apiUrl), new TokenCredentials(accessToken, "Bearer")))
                {
                    // The embed token only grants view access.
                    var generateTokenRequestParameters = new GenerateTokenRequest(accessLevel: "view");
                    // Guid.Empty stands for My workspace, whose items are read without a group.
                    if (reportType == "dashboards")
                    {
                        var dashboard = workspaceId == Guid.Empty ? client.Dashboards.GetDashboardAsync(reportId).Result : client.Dashboards.GetDashboardInGroupAsync(workspaceId, reportId).Result;
                        var tokenResponse = workspaceId == Guid.Empty ? client.Dashboards.GenerateTokenAsync(reportId, generateTokenRequestParameters).Result : client.Dashboards.GenerateTokenInGroupAsync(workspaceId, reportId, generateTokenRequestParameters).Result;
                        return new List<string>() { dashboard.EmbedUrl, tokenResponse.Token, tokenResponse.Expiration.Ticks.ToString() };
                    }
                    else
                    {
                        var tokenResponse = workspaceId == Guid.Empty ? client.Reports.GenerateTokenAsync(reportId, generateTokenRequestParameters).Result : client.Reports.GenerateTokenInGroupAsync(workspaceId, reportId, generateTokenRequestParameters).Result;
                        var report = workspaceId == Guid.Empty ? client.Reports.GetReportAsync(reportId).Result : client.Reports.GetReportInGroupAsync(workspaceId, reportId).Result;
                        return new List<string>() { report.EmbedUrl, tokenResponse.Token, tokenResponse.Expiration.Ticks.ToString() };
                    }

                }
            }
            catch (Exception ex)
            {
                // A Forbidden error gets a hint that the account needs admin or member rights on
                // the workspace.
                var msg = ex.Message.Contains("Forbidden") ? "GetEmbedConfig " + ex.Message + " Please check workspace rights, it must be admin or member." : "GetEmbedConfig " + ex.Message;
                WriteErrLog(msg);
                return null;
            }
        }

        /// <summary>
        /// Renders the embed page in a headless browser and saves a screenshot to outputPath; on
        /// success it also deletes one older snapshot and the error log.
        /// </summary>
        public async Task CaptureReportAsync(string embedUrl, string embedToken, string outputPath, string reportId, string pageNumber)
        {
            IBrowser browser = null;
            try
            {
                string oldReportFile = string.Empty;
                if (isOnPremise)
                {
                    // The browser binary is downloaded before launching so a local Chromium is
                    // available.
                    var browserFetcher = new BrowserFetcher();
                    await browserFetcher.DownloadAsync();

                    browser = await Puppeteer.LaunchAsync(new LaunchOptions
                    {
                        Headless = true,
                        DefaultViewport = new ViewPortOptions { Width = 1920, Height = 1080 },
                    });
                }
                else
                {
                    browser = await Puppeteer.ConnectAsync(new ConnectOptions
                    {
                        BrowserWSEndpoint = wsEndpoint,
                        DefaultViewport = new ViewPortOptions { Width = 1920, Height = 1080 },
                    });
                }
                // The div id that GetRenderHtml creates and the embed script targets.
                string container = reportType == "dashboards" ? "dashboardContainer" : "reportContainer";
                using (var page = await browser.NewPageAsync())
                {


                    // As in WriteReport, the second newest file for this report is removed before
                    // the new screenshot is added.
                    oldReportFile = Directory.GetFiles(path, reportId + "*").OrderByDescending(d => new FileInfo(d).CreationTime).Skip(1).FirstOrDefault();
                    if (!string.IsNullOrEmpty(oldReportFile))
                    {
                        File.Delete(oldReportFile);
                    }
                    var pageType = reportType == "dashboards" ? "dashboard" : "report";
                    await page.SetContentAsync(GetRenderHtml(pageType, container, embedUrl, embedToken));
                    // The screenshot is taken after a fixed wait, not after a render event.
                    await Task.Delay(BrowserLessreportTimeInterval);
                    await page.ScreenshotAsync(outputPath);
                    string filePath = Path.Combine(path, logFileName + reportId + ".json");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                await browser.CloseAsync();
            }
            catch (Exception ex)
            {
                WriteErrLog(ex.Message);
                // A failed capture still closes the browser it started or connected to.
                if (browser != null) await browser.CloseAsync();
            }
        }
        /// <summary>
        /// Builds an HTML page that loads the powerbi-client script from a CDN and embeds the item
        /// in the given container with an embed-type token, hiding the filter and page navigation
        /// panes; the embed id comes from the reportId field.
        /// </summary>
        private string GetRenderHtml(string powerBiType, string container, string embedUrl, string embedToken)
        {
            return $@"  
                    <!DOCTYPE html>  
                    <html>  
                    <head>  
                        <title>Power BI {powerBiType}</title>  
                        <script src='https://cdn.jsdelivr.net/npm/powerbi-client@2.9.0/dist/powerbi.min.js'></script>  
                    </head>  
                    <body>  
                        <div id='{container}' style='aspect-ratio:16/9; height:100%;'></div>  
                        <script>  
                            var models = window['powerbi-client'].models;  
                            var embedConfiguration = {{  
                                type: '{powerBiType}',  
                                id: '{reportId}',  
                                embedUrl: '{embedUrl}',  
                                accessToken: '{embedToken}',  
                                tokenType: models.TokenType.Embed,  
                                settings: {{  
                                    panes: {{  
                                        filters: {{ visible: false }},  
                                        pageNavigation: {{ visible: false }}  
                                    }},  
                                }}  
                            }};  
                            var Container = document.getElementById('{container}');  
                            var embeddedItem = powerbi.embed(Container, embedConfiguration);  
                        </script>  
                    </body>  
                    </html>";
        }

        /// <summary>
        /// True when the text has no invalid file name characters and no "..", so an empty string
        /// passes and null fails.
        /// </summary>
        private static bool IsValidFileNamePart(string value)
        {
            return value != null && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !value.Contains("..");
        }

        /// <summary>
        /// Returns the fourth path segment without its slash, or an empty string when the URL has
        /// four or fewer segments; a string that is not an absolute URI throws.
        /// </summary>
        private static string ExtractTypeFromUrl(string url)
        {
            Uri uri = new Uri(url);
            string[] segments = uri.Segments;
            if (segments.Length > 4)
            {
                return segments[3].TrimEnd('/');
            }
            return string.Empty;
        }

        #endregion

        public class Report
        {
            public string Id { get; set; }
            public string ReportType { get; set; }
            public string Name { get; set; }
            public string WebUrl { get; set; }
            public string EmbedUrl { get; set; }
            public string IsFromPbix { get; set; }
            public string IsOwnedByMe { get; set; }
            public string DatasetId { get; set; }
            public string DatasetWorkspaceId { get; set; }
            public string ResourceLocation { get; set; }
            public string Status { get; set; }
            public string PercentComplete { get; set; }
            public string[] Users { get; set; }
            public string[] Subscriptions { get; set; }

        }

        public class GroupList
        {
            public string id { get; set; }
            public bool isReadOnly { get; set; }
            public bool isOnDedicatedCapacity { get; set; }
            public string capacityId { get; set; }
            public string defaultDatasetStorageFormat { get; set; }
            public string type { get; set; }
            public string name { get; set; }


        }

        /// <summary>
        /// One entry of a dataset refresh history as deserialized in GetDatasetRefresh; endTime
        /// gives the snapshot time and status "Completed" marks a finished refresh.
        /// </summary>
        public class RefreshList
        {
            public string requestId { get; set; }
            public long id { get; set; }
            public string refreshType { get; set; }
            public DateTime startTime { get; set; }
            public DateTime endTime { get; set; }
            public string status { get; set; }

        }

        /// <summary>
        /// One feed entry sent to the client; it is also serialized to build the reportKey that
        /// detects changes between polls.
        /// </summary>
        public class Item
        {
            public string ReportName { get; set; }
            public string ReportPath { get; set; }
            public bool IsPowerBISnap { get; set; }

        }






    }
}
