/*
 * Serves an Instagram connector over HTTP. A request with query=fields gets the input-field schema
 * and refresh interval. Any other request posts JSON settings in the body. GetFeeds reads those
 * settings and normalises the user id, then calls GetMyFeed. GetMyFeed queries the Graph API
 * business_discovery edge and downloads non-video media into a per-user folder. GetFeeds then maps
 * the posts to Item records and compares a fingerprint of them with the caller's lastTime, so it
 * can answer noChanges instead of resending identical items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DallaFen
{
    public partial class Instagram : System.Web.UI.Page
    {
        /// <summary>
        /// Returned to callers as the "refresh" value in the field-schema response.
        /// </summary>
        public static int MinRefresh = 900000;
        /// <summary>
        /// Inserted into the Graph query as media.limit, so at most this many posts are requested.
        /// </summary>
        readonly string feedLimit = "20";
        readonly string _filePath = WebConfigurationManager.AppSettings["DataPath"] + "Connectors\\Instagram";
        readonly string _dataFeedPath = "BRILAREN_CONTENT/Connectors/Instagram";
        readonly string _baseUrl = "https://graph.facebook.com/v19.0/";
        /// <summary>
        /// Shared by GetFeeds, which passes it as the out argument to validation and to GetMyFeed,
        /// and reset on every Page_Load.
        /// </summary>
        string errMsg = String.Empty;

        protected void Page_Load(object sender, EventArgs e)
        {
            errMsg = "";
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
                return;
            }
            Utils.SendResponse(Response, GetFeeds(Request, result));
        }

        /// <summary>
        /// Fills the caller's dictionary in place and returns that same instance.
        /// </summary>
        Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
            result.Add("title", "Instagram");
            result.Add("fields", GetInputFields());
            result.Add("refresh", MinRefresh);
            result.Add("status", "success");
            return result;
        }

        /// <summary>
        /// Also used by GetFeeds to validate the posted settings, so the ids here must match the
        /// JSON property names read there.
        /// </summary>
        List<Field> GetInputFields()
        {
            return new List<Field>() {
                new Field(){Id = "accesstoken", Title = "Access Token", Type = "password", Key = "", Optional = false, ReadOnly = true},
                new Field(){Id = "userId", Title = "User Id", Type = "text", Key = "USERID", Optional = false, ReadOnly = true},
                new Field(){Id = "instagramPageId", Title = "instagram Page Id", Type = "text", Key = "", Optional = false, ReadOnly = true}
            };
        }

        Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            try
            {
                using (var sr = new System.IO.StreamReader(Request.InputStream))
                {
                    // Read before the try block ends. A malformed body throws, and the catch turns
                    // it into a "message" entry.
                    dynamic settings = JsonConvert.DeserializeObject(sr.ReadToEnd());

                    string userId = settings?.userId?.Value == null ? "" : settings.userId.Value.Contains("instagram.com") ? ExtractUserId(settings.userId.Value) : settings.userId.Value.Replace("@", "");

                    if (settings != null && Utils.ValidateJsonProperties(settings, GetInputFields(), out errMsg))
                    {
                        // On failure errMsg holds the reason from GetMyFeed, which is returned as
                        // "message" with no status entry.
                        if (GetMyFeed(settings.accesstoken.Value, userId, settings.instagramPageId.Value, out errMsg, out List<FeedData> feedsData))
                        {
                            // ParseExact needs the timestamp exactly in MM/dd/yyyy HH:mm:ss form;
                            // any other shape throws and ends in the catch.
                            var items = feedsData.Select(feed => new Item
                            {
                                Caption = feed.Caption,
                                AttachmentURL = feed.Media_url,
                                LikeCount = feed.Like_count.ToString(),
                                CommentCount = feed.Comments_count.ToString(),
                                AttachmentType = feed.Media_type,
                                UserHandle = userId,
                                PostId = feed.Id,
                                CreatedAt = DateTimeOffset.ParseExact(feed.Timestamp, "MM/dd/yyyy HH:mm:ss", null).ToString(Utils.feedDateTimeFormat)
                            }).ToList();

                            // Despite its name this is a fingerprint of the serialized item list,
                            // not a time; equal items give equal values.
                            string lastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));

                            // The caller echoes back the previous lastTime. When it matches, only
                            // noChanges is sent and the items are omitted.
                            if (settings.lastTime != null && !string.IsNullOrEmpty(settings.lastTime.Value) && lastTime == settings.lastTime.Value.ToString())
                            {
                                result.Add("noChanges", "true");
                                result.Add("status", "success");
                                result.Add("logs", new Dictionary<string, object>() { {"DEBUG", "No change in feed"} });
                                return result;
                            }
                            else
                            {
                                result.Add("model", Utils.GetProperties<Item>());
                                result.Add("items", items);
                                result.Add("lastTime", lastTime);
                                result.Add("status", "success");
                                return result;
                            }
                        }
                        else
                        {
                            result.Add("message", errMsg);
                            return result;
                        }
                    }
                    else
                    {
                        result.Add("message", "Please enter the required information in the input fields.");
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Partial entries added before the exception stay in the result alongside the
                // message.
                result.Add("message", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns true only when at least one post came back. If the request fails, feedsData
        /// stays empty and errMsg carries the request error. Download errors overwrite errMsg, but
        /// the result stays true while posts exist.
        /// </summary>
        bool GetMyFeed(string accessToken, string userId, string instagramPageId, out string errMsg, out List<FeedData> feedsData)
        {
            feedsData = new List<FeedData>();
            try
            {
                string filePath = System.IO.Path.Combine(_filePath, userId);
                // Rejects user ids that resolve outside the connector folder, such as "..\other",
                // and an empty id that resolves to the folder itself.
                if (!IsInsideFolder(_filePath, filePath))
                {
                    errMsg = "Invalid User Id";
                    return false;
                }
                var reqHeaders = new Dictionary<string, string> { { "Authorization", "Bearer " + accessToken } };
                // userId goes unescaped into the business_discovery.username(...) selector, and
                // the fields listed here must match FeedData's properties.
                string url = _baseUrl + instagramPageId + "?fields=business_discovery.username(" + userId + "){media.limit(" + feedLimit + "){id,caption,media_url,like_count,comments_count,media_type,thumbnail_url,timestamp}}";

                string response;
                if (Utils.SendRequest(HttpMethod.Get, url, out response, out errMsg, null, "", reqHeaders, null, null))
                {
                    var jsonResponse = JObject.Parse(response);
                    feedsData = jsonResponse["business_discovery"]["media"]["data"].ToObject<List<FeedData>>();
                    foreach (var feed in feedsData)
                    {
                        // Only non-video media is stored locally. Videos get an empty URL, so
                        // callers receive no attachment for them.
                        if (feed.Media_type != "VIDEO")
                        {
                            string mediaURL = feed.Media_url;
                            string fileExtension = Utils.GetFileExtensionFromUrl(mediaURL);
                            if (string.IsNullOrEmpty(fileExtension))
                            {
                                // Falls back to .png when the URL gives no extension.
                                fileExtension = ".png";
                            }
                            // If the download fails, Media_url keeps the remote URL instead of the
                            // local path.
                            if (Utils.DownloadFile(mediaURL, feed.Id + fileExtension, filePath, ref errMsg))
                            {
                                feed.Media_url = _dataFeedPath + "/" + userId + "/" + feed.Id + fileExtension;
                            }
                        }
                        else
                        {
                            feed.Media_url = "";
                        }
                    }
                }
                return feedsData.Count > 0;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Both paths get exactly one trailing separator, so a sibling such as "Instagram2"
            // does not pass the StartsWith test for "Instagram".
            string basePath = System.IO.Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            // The strict length check makes a path equal to the base folder count as outside.
            return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public string ExtractUserId(string url)
        {
            // Matches case-insensitively and captures the first path segment after the host; a
            // trailing slash is optional.
            var regex = new System.Text.RegularExpressions.Regex(@"https:\/\/www\.instagram\.com\/([^\/]+)\/?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var match = regex.Match(url);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            else
            {
                throw new ArgumentException("Invalid Instagram URL");
            }
        }

        /// <summary>
        /// Output shape sent as "items". All values are strings, with counts converted via
        /// ToString.
        /// </summary>
        private class Item
        {
            public string Caption { get; set; }
            public string AttachmentURL { get; set; }
            public string LikeCount { get; set; }
            public string CommentCount { get; set; }
            public string AttachmentType { get; set; }
            public string UserHandle { get; set; }
            public string CreatedAt { get; set; }
            public string PostId { get; set; }
        }

        /// <summary>
        /// Deserialized from the Graph response data array. Json.NET matches names like like_count
        /// to Like_count case-insensitively.
        /// </summary>
        public class FeedData
        {
            public string Id { get; set; }
            public string Caption { get; set; }
            public string Media_url { get; set; }
            public int Like_count { get; set; }
            public int Comments_count { get; set; }
            public string Media_type { get; set; }
            public string Thumbnail_url { get; set; }
            public string Timestamp { get; set; }
        }
    }
}
