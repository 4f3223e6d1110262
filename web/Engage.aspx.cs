/*
 * Serves a page that reads a Yammer group feed, or the all-company feed, and returns its latest
 * top-level posts as JSON. A request with query "fields" gets the list of form fields a caller
 * must fill. Any other request posts those fields as a JSON body to GetFeeds. GetFeeds turns the
 * group URL into a numeric id and calls GetMyFeed, which pages through GetMyFeedResponse until it
 * has FeedLimit posts or gets a short page. For each page, SharePoint image attachments are
 * resolved through Microsoft Graph by DownloadDriveItem, and sender pictures are saved under the
 * data path. The methods share per-request fields (errMsg, reCall, oldestMessageId, groupName), so
 * the order of calls matters, and a returned lastTime token lets a repeat request learn that
 * nothing changed.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Profile;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Web.Configuration;

namespace DallaFen
{
    public partial class Engage : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Refresh interval sent to the caller in milliseconds: 15 × 60 × 1000 = 900000, which is
        /// fifteen minutes.
        /// </summary>
        public static int MinRefresh = 15 * 60 * 1000;
        /// <summary>
        /// Serves three purposes: the page size asked of a group feed, the cap on posts returned,
        /// and the threshold below which a fetched page is taken as the last one.
        /// </summary>
        public static int FeedLimit = 20;
        /// <summary>
        /// Disk folder for downloaded images. The DataPath setting is joined with no separator
        /// added, so it must end with one. Attachments land in a per-user subfolder, and profile
        /// pictures in that user's "Profiles" folder.
        /// </summary>
        string _filePath = System.Web.Configuration.WebConfigurationManager.AppSettings["DataPath"] + @"Connectors\Engage";
        /// <summary>
        /// Relative path prefix returned to the caller for each saved file. It mirrors the folder
        /// layout under _filePath, with forward slashes.
        /// </summary>
        string _dataFeedPath = "BRILAREN_CONTENT" + "/Connectors/" + "Engage";
        /// <summary>
        /// Graph shares endpoint; GetMyFeedResponse appends a sharing id and "/driveItem" to
        /// resolve a SharePoint link.
        /// </summary>
        string graphUri = "https://graph.microsoft.com/v1.0/shares/";
        /// <summary>
        /// Error text shared by every request method of the page. Each one clears it on entry and
        /// may set it on failure, so a reader sees only the value left by the last call.
        /// </summary>
        string errMsg = string.Empty;
        string YammerURL = "https://www.yammer.com/api/v1/messages/";
        /// <summary>
        /// Response payload built for this request. Successful paths add "status", failing paths
        /// add "message", and each path adds distinct keys, so Add never meets a duplicate.
        /// </summary>
        Dictionary<string, object> result = new Dictionary<string, object>();
        /// <summary>
        /// Both branches hand their dictionary to Utils.SendResponse. Only the exact value "fields"
        /// selects the field list; anything else, including no query, is treated as a feed request.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
            }
            else
            {
                Utils.SendResponse(Response, GetFeeds(Request, result));
            }
        }
        /// <summary>
        /// Builds the feed response. It validates the posted body, resolves the group id, gathers
        /// posts through GetMyFeed, saves each sender's picture, and maps the posts to Item rows.
        /// On any failure it returns the same dictionary with only a "message" key.
        /// </summary>
        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            try
            {
                // The whole body is read as text. A body that isn't JSON makes DeserializeObject
                // throw, and the catch reports the parser's message.
                using (var reader = new StreamReader(Request.InputStream))
                {
                    dynamic body = JsonConvert.DeserializeObject(reader.ReadToEnd());
                    // The body is validated against the same list GetQueryFields advertises, so
                    // Login, Password, AccessToken, ClientId and GroupUrl must all be present. An
                    // empty body deserializes to null and skips validation, leaving errMsg as it
                    // was.
                    if (body != null && Utils.ValidateJsonProperties(body, GetInputFields(), out errMsg))
                    {
                        //Get Group Id
                        double groupId = 0;
                        // A groupId of 0 selects the all-company feed in GetMyFeedResponse.
                        // ExtractGroupId returns 0 when a feed URL carries no feedId.
                        if (ExtractGroupId(body.GroupUrl.Value, out groupId))
                        {
                            //Generate MyFeeds
                            var lstMyFeed = GetMyFeed(body.ClientId.Value, body.Login.Value, body.Password.Value, body.AccessToken.Value, groupId);
                            // errMsg is one shared field; a page that loaded clears it, so this
                            // checks the last feed request, not its image downloads.
                            if (lstMyFeed.Count > 0 && string.IsNullOrEmpty(errMsg))
                            {
                                // Rows keep the order GetMyFeed returned, which is the order the
                                // API delivered, first occurrence kept.
                                List<Item> items = new List<Item>();
                                foreach (var feedDesc in lstMyFeed)
                                {
                                    string profileImageUrl = string.Empty;
                                    // Sender_id is built from a long in GetMyFeed, so for these
                                    // posts the check passes.
                                    if (!String.IsNullOrEmpty(feedDesc.Sender_id))
                                    {
                                        // Example: current user 7 gives the folder
                                        // _filePath\7\Profiles.
                                        string profilePath = Path.Combine(_filePath, feedDesc.CurrentUserID, "Profiles");
                                        string profileUrl = feedDesc.profileURL;
                                        // The extension comes from the picture URL and is appended
                                        // to the sender id to form the file name.
                                        string extension = Utils.GetFileExtensionFromUrl(profileUrl);

                                        ////Download Profile image
                                        if (Utils.DownloadFile(profileUrl, feedDesc.Sender_id + extension, profilePath, ref errMsg))
                                        {
                                            // Set only after a successful download; otherwise
                                            // ProfileURL stays empty. Example: user 7, sender 42
                                            // and ".png" give
                                            // "BRILAREN_CONTENT/Connectors/Engage/7/Profiles/42.png".
                                            // A failed download writes errMsg, but the check that
                                            // reads it has already passed.
                                            profileImageUrl = $"{_dataFeedPath}/" + feedDesc.CurrentUserID + "/Profiles" + "/" + feedDesc.Sender_id + extension;
                                        }
                                    }
                                    // Group is the shared groupName that the last fetched page
                                    // set. Message and RichMessage both carry the rich body, since
                                    // GetMyFeed fills both source fields from it. An unparsable
                                    // CreatedDateTime makes Convert.ToDateTime throw, and the
                                    // catch reports it.
                                    items.Add(new Item()
                                    {
                                        RichMessage = feedDesc.OriginalRichMessage,
                                        Group = groupName,
                                        CreatedBy = feedDesc.Author,
                                        CreatedDate = Convert.ToDateTime(feedDesc.CreatedDateTime).ToString(Utils.feedDateTimeFormat),
                                        ReactionsCount = feedDesc.ReactionsCounts.ToString(),
                                        Attachment = feedDesc.AttachmentUrl,
                                        Message = feedDesc.RichMessage,
                                        ProfileURL = profileImageUrl
                                    });
                                }
                                if (items.Count > 0)
                                {
                                    // lastTime is derived from the whole serialized item list, not
                                    // from a clock, so callers should treat it as an opaque token
                                    // to send back on refresh.
                                    string lastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
                                    //Check for Refresh Action
                                    if (body.lastTime != null && !string.IsNullOrEmpty(body.lastTime.Value))
                                    {
                                        // When the caller's token equals the fresh one, only
                                        // "noChanges" and "status" are returned, and model and
                                        // items are left out.
                                        if (lastTime == body.lastTime.Value.ToString())
                                        {
                                            result.Add("noChanges", "true");
                                            result.Add("status", "success");
                                            return result;
                                        }
                                    }
                                    // Full answer: the Item property model, the rows, the token
                                    // for the next refresh, and the status.
                                    result.Add("model", Utils.GetProperties<Item>());
                                    result.Add("items", items);
                                    result.Add("lastTime", lastTime);
                                    result.Add("status", "success");
                                    return result;
                                }
                                else result.Add("message", "data feed is empty.");
                            }
                            else result.Add("message", errMsg);
                        }
                        else result.Add("message", errMsg);
                    }
                    else result.Add("message", errMsg);
                }
            }
            catch (Exception ex)
            {
                // This covers parse errors, date conversion, file I/O and any other throw along
                // the way; the exception text becomes the message.
                result.Add("message", ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Gathers top-level posts page by page, then deduplicates and maps them. Paging state goes
        /// through the fields reCall and oldestMessageId, which GetMyFeedResponse reads and writes.
        /// A failure on a later page leaves errMsg set, so GetFeeds reports that error instead of
        /// the posts already gathered.
        /// </summary>
        private List<ClsExtracted_MyFeed> GetMyFeed(string clientId, string userName, string password, string engageAccessToken, double groupId)
        {
            // Cleared so that GetFeeds' check on errMsg reflects only this run.
            errMsg = string.Empty;
            List<ClsExtracted_MyFeed> lstMyFeed = new List<ClsExtracted_MyFeed>();
            Cls_Group_Feed.Root _myFeedData = null;
            // The accumulator starts with empty lists, so AddRange works from the first page
            // onward.
            Cls_Group_Feed.Root root = new Cls_Group_Feed.Root { messages = new List<Cls_Group_Feed.Message>(), references = new List<Reference>() };
            string olderThan = string.Empty;

            // The first request has no older_than; the flag is raised only after a full page.
            reCall = false;

            int recordCount = 0;
            string currentUserId = string.Empty;
            // The loop ends when a request fails, when the page data is null, or when the break
            // below fires.
            while (GetMyFeedResponse(clientId, userName, password, engageAccessToken, out _myFeedData, groupId, olderThan, out recordCount))
            {
                if (_myFeedData is null)
                {
                    break;
                }

                root.messages.AddRange(_myFeedData.messages);
                root.references.AddRange(_myFeedData.references);
                // Overwritten with each page's meta. It names the per-user folders that images are
                // saved into.
                currentUserId = _myFeedData.meta.current_user_id.ToString();
                // recordCount is the page size before replies were filtered out. A page with fewer
                // than FeedLimit raw messages is taken as the last one. FeedLimit caps the total
                // gathered. Example: if 20 are returned and 14 kept, the loop asks for an older
                // page and then has 14 so far.
                if (root.messages.Count >= FeedLimit || recordCount < FeedLimit)
                {
                    break;
                }

                // The next page starts below the id of the oldest message of this page, kept or
                // not. This is appended to the URL only when reCall is set.
                olderThan = "&older_than=" + oldestMessageId.ToString();
                // The page's list is cleared only after its messages have been copied into root by
                // AddRange, so root keeps them.
                _myFeedData.messages.Clear();
                // Tells GetMyFeedResponse to append olderThan on its next call. That method lowers
                // the flag again after using it.
                reCall = true;
            }

            if (root.messages.Count > 0)
            {
                // Groups by id and keeps the first occurrence, so a post repeated across pages
                // counts once; the result is then cut to FeedLimit. Example: 14 + 14 kept posts
                // give 28 rows, which become 20.
                foreach (var item in root.messages.GroupBy(r => r.id).Select(g => g.First()).Take(FeedLimit).ToList())
                {
                    ClsExtracted_MyFeed clsFeed = new ClsExtracted_MyFeed();
                    clsFeed.CurrentUserID = currentUserId;
                    // Plain, rich and parsed bodies are all kept. Both RichMessage and
                    // OriginalRichMessage take the rich text.
                    clsFeed.MessageContent = item.body.plain;
                    clsFeed.RichMessage = item.body.rich;
                    clsFeed.OriginalRichMessage = item.body.rich;
                    clsFeed.ParsedMessage = item.body.parsed;
                    clsFeed.notified_user_ids = item.notified_user_ids;
                    string sender_id = item.sender_id.ToString();
                    clsFeed.Sender_id = sender_id;
                    clsFeed.AttachmentUrl = item.AttachmentUrl;

                    // A post with no liked_by object counts as 0 reactions.
                    clsFeed.ReactionsCounts = (item.liked_by == null) ? 0 : item.liked_by.count;
                    // Author and picture URL come from the references entry whose id equals the
                    // sender id. With no such entry, both are empty strings and no picture
                    // download URL is passed on.
                    clsFeed.Author = (root.references.FirstOrDefault(y => y.id == item.sender_id) == null) ? "" : root.references.FirstOrDefault(y => y.id == item.sender_id).full_name;
                    // The raw API string is kept; GetFeeds converts it to the feed date format.
                    clsFeed.CreatedDateTime = item.created_at;
                    clsFeed.profileURL = (root.references.FirstOrDefault(y => y.id == item.sender_id) == null) ? "" : root.references.FirstOrDefault(y => y.id == item.sender_id).mugshot_url;

                    lstMyFeed.Add(clsFeed);
                }
            }
            return lstMyFeed;
        }
        /// <summary>
        /// Flat per-post record passed from GetMyFeed to GetFeeds. CurrentUserID names the folder
        /// for saved images.
        /// </summary>
        private class ClsExtracted_MyFeed
        {
            public string CurrentUserID { get; set; }
            public string Sender_id { get; set; }
            public string MessageContent { get; set; }
            public string RichMessage { get; set; }
            public string OriginalRichMessage { get; set; }
            public string ParsedMessage { get; set; }
            public string Author { get; set; }
            public string profileURL { get; set; }
            public string CreatedDateTime { get; set; }

            public string Community { get; set; }
            public int ReactionsCounts { get; set; }
            public List<object> notified_user_ids { get; set; }
            public string AttachmentUrl { get; set; }
            public string ReactionByNames { get; set; }

            public List<Attachments> Attachments = new List<Attachments>();
        }
        /// <summary>
        /// Fetches one feed page, filters it to top-level posts, and downloads SharePoint image
        /// attachments. It also sets the shared fields oldestMessageId and groupName. It returns
        /// false on a failed request or an exception, with errMsg set; on success it clears errMsg.
        /// </summary>
        private bool GetMyFeedResponse(string clientId, string userName, string password, string engageAccessToken, out Cls_Group_Feed.Root _myFeedData, double groupId, string olderThan, out int recordCount)
        {
            _myFeedData = null;
            recordCount = 0;
            try
            {
                errMsg = string.Empty;
                string responseString = "";
                Dictionary<string, string> headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {engageAccessToken}" } };
                // The Graph token is fetched at most once per page, on the first SharePoint image,
                // and reused for the rest of that page.
                string graphAccessToken = "";
                // Example: groupId 123 gives ".../in_group/123.json?threaded=true&limit=20". Group
                // 0 uses my_feed.json, which carries no limit parameter.
                string myFeedUrl = groupId == 0 ? $"{YammerURL}my_feed.json?threaded=true" : $"{YammerURL}in_group/{groupId}.json?threaded=true&limit={FeedLimit}";
                // olderThan is appended once and the flag is dropped at once, so a later call
                // without a new flag asks for the newest page again.
                if (reCall)
                {
                    myFeedUrl = myFeedUrl + olderThan;
                    reCall = false;
                }

                // On failure SendRequest fills errMsg, and the false result ends GetMyFeed's loop.
                if (Utils.SendRequest(HttpMethod.Get, myFeedUrl, out responseString, out errMsg, null, "", headers, null, null))
                {
                    _myFeedData = JsonConvert.DeserializeObject<Cls_Group_Feed.Root>(responseString);
                    // Counted before filtering, so GetMyFeed judges "last page" by what the API
                    // sent rather than by what survives the filter.
                    recordCount = _myFeedData.messages.Count;
                    // The id of the last message in the raw list, kept or filtered out, becomes
                    // the next page's older_than; an empty page gives 0.
                    oldestMessageId = recordCount > 0 ? _myFeedData.messages[recordCount - 1].id : 0;
                    // Replies are dropped in both feeds. The all-company feed also drops messages
                    // that carry a group_created_id.
                    _myFeedData.messages = (groupId == 0) ? _myFeedData.messages.Where<Cls_Group_Feed.Message>(x => x.replied_to_id == null && x.group_created_id == null).ToList<Cls_Group_Feed.Message>() : _myFeedData.messages.Where<Cls_Group_Feed.Message>(x => x.replied_to_id == null).ToList<Cls_Group_Feed.Message>();
                    // For a group, the name comes from the page's meta; group 0 is labelled "All
                    // Company".
                    groupName = (groupId == 0) ? "All Company" : _myFeedData.meta.feed_name;

                    // i follows the foreach position in the filtered list. Setting a property on
                    // an element doesn't change the list, so enumeration goes on.
                    var i = 0;
                    foreach (Cls_Group_Feed.Message item in _myFeedData.messages)
                    {
                        if (item.attachments.Count > 0)
                        {
                            //In case of Sharepoint img 
                            var img = item.attachments.OrderBy<Cls_Group_Feed.Attachment, string>(x => x.created_at).Where(x => x.type == "image").FirstOrDefault();
                            // Only the earliest image attachment, by created_at string order, is
                            // used, and only when it has a SharePoint link.
                            if (img != null && !String.IsNullOrEmpty(img.sharepoint_web_url))
                            {
                                // Graph sharing token: base64 of the link with '=' trimmed, '/'
                                // turned into '_' and '+' into '-', then prefixed with "u!".
                                var shareUrl = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(img.sharepoint_web_url.ToString()));
                                var sharingId = $"u!{shareUrl.TrimEnd('=').Replace('/', '_').Replace('+', '-')}";
                                string attachmentUrl = "";
                                //Get Access Token Login / Password
                                if (string.IsNullOrEmpty(graphAccessToken))
                                    Utils.GetAccessToken(clientId, userName, password, out graphAccessToken, out errMsg, "");

                                Dictionary<string, string> graphHeaders = new Dictionary<string, string>() { { "Authorization", $"Bearer {graphAccessToken}" } };
                                // Saved files are named by message id and placed in the current
                                // user's folder.
                                if (DownloadDriveItem($"{graphUri}{sharingId}/driveItem", item.id.ToString(), _myFeedData.meta.current_user_id.ToString(), graphHeaders, out attachmentUrl))
                                {
                                    // The saved file's relative path becomes the post's
                                    // attachment; GetFeeds passes it through as Attachment.
                                    _myFeedData.messages[i].AttachmentUrl = attachmentUrl;
                                }
                            }
                        }
                        i++;
                    }
                    // A failed image download or token fetch only leaves the attachment out.
                    errMsg = string.Empty;
                    return true;
                }
                else return false;
            }
            catch (Exception ex)
            {
                // Any throw, including a failed deserialize, becomes errMsg and a false result,
                // which ends paging.
                errMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Resolves a Graph driveItem and saves its content. The metadata must hold both "name" and
        /// a download URL. On success dataFeedPath holds the relative path; on any other outcome it
        /// stays null.
        /// </summary>
        private bool DownloadDriveItem(string uri, string feedId, string userId, Dictionary<string, string> headers, out string dataFeedPath)
        {
            dataFeedPath = null;
            try
            {
                errMsg = string.Empty;
                string responseString = "";
                if (Utils.SendRequest(HttpMethod.Get, uri, out responseString, out errMsg, null, "", headers, null, null))
                {
                    var json = JObject.Parse(responseString);
                    if (json != null && json["name"] != null && json["@microsoft.graph.downloadUrl"] != null)
                    {
                        var downloadUrl = json["@microsoft.graph.downloadUrl"].Value<string>();
                        // Example: message 555 and item name "photo.png" give "555_photo.png".
                        // Path.GetFileName drops any folder part of the name.
                        var fileName = $"{feedId}_" + Path.GetFileName(json["name"].Value<string>());
                        if (!String.IsNullOrEmpty(downloadUrl))
                        {
                            var folder = Path.Combine(_filePath, userId);
                            if (Utils.DownloadFile(downloadUrl, fileName, folder, ref errMsg))
                            {
                                // Example: user 7 gives
                                // "BRILAREN_CONTENT/Connectors/Engage/7/555_photo.png".
                                dataFeedPath = $"{_dataFeedPath}/{userId}/{fileName}";
                                return true;
                            }
                        }
                    }
                }
                else return false;

                return false;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Shapes of the feed JSON that JsonConvert fills. Only the members GetMyFeed and
        /// GetMyFeedResponse read matter to this page.
        /// </summary>
        private class Cls_Group_Feed
        {
            public class Attachment
            {
                public object id { get; set; }
                public bool fake_ogo_ymodule { get; set; }
                public string type { get; set; }
                public long record_id { get; set; }
                public string name { get; set; }
                public string description { get; set; }
                public int network_id { get; set; }
                public string web_url { get; set; }
                public string thumbnail_url { get; set; }
                public string object_type { get; set; }
                public string object_name { get; set; }
                public object host_url { get; set; }
                public string inline_url { get; set; }
                public string inline_html { get; set; }
                public Ymodule ymodule { get; set; }
                public string url { get; set; }
                public string original_name { get; set; }
                public string full_name { get; set; }
                public string content_type { get; set; }
                public string content_class { get; set; }
                public string created_at { get; set; }
                public long? owner_id { get; set; }
                public bool? official { get; set; }
                public string storage_type { get; set; }
                public string target_type { get; set; }
                public object storage_state { get; set; }
                public string sharepoint_id { get; set; }
                public string sharepoint_web_url { get; set; }
                public string small_icon_url { get; set; }
                public string large_icon_url { get; set; }
                public string download_url { get; set; }
                public string preview_url { get; set; }
                public string large_preview_url { get; set; }
                public int? size { get; set; }
                public string owner_type { get; set; }
                public string last_uploaded_at { get; set; }
                public long? last_uploaded_by_id { get; set; }
                public string last_uploaded_by_type { get; set; }
                public object uuid { get; set; }
                public bool? transcoded { get; set; }
                public string streaming_url { get; set; }
                public string path { get; set; }
                public long? y_id { get; set; }
                public string overlay_url { get; set; }
                public string privacy { get; set; }
                public long? group_id { get; set; }
                public int? height { get; set; }
                public int? width { get; set; }
                public string scaled_url { get; set; }
                public Image image { get; set; }
                public long? latest_version_id { get; set; }
                public string status { get; set; }
                public string real_type { get; set; }
                public File file { get; set; }
                public string msg { get; set; }
            }

            public class Body
            {
                public string parsed { get; set; }
                public string plain { get; set; }
                public string rich { get; set; }
            }

            public class File
            {
                public string url { get; set; }
                public int size { get; set; }
            }

            public class Image
            {
                public string url { get; set; }
                public int size { get; set; }
                public string thumbnail_url { get; set; }
            }

            public class LikedBy
            {
                public int count { get; set; }
                public List<Name> names { get; set; }
            }

            /// <summary>
            /// AttachmentUrl isn't part of the API reply; GetMyFeedResponse fills it with a saved
            /// file's path.
            /// </summary>
            public class Message
            {
                public long id { get; set; }
                public long sender_id { get; set; }
                public object delegate_id { get; set; }
                /// <summary>
                /// Null marks a top-level post; any value marks a reply, and replies are filtered
                /// out.
                /// </summary>
                public object replied_to_id { get; set; }
                public string created_at { get; set; }
                public int network_id { get; set; }
                public string message_type { get; set; }
                public string sender_type { get; set; }
                public string url { get; set; }
                public string web_url { get; set; }
                public object group_id { get; set; }
                public Body body { get; set; }
                public object thread_id { get; set; }
                public string client_type { get; set; }
                public string client_url { get; set; }
                public bool system_message { get; set; }
                public bool direct_message { get; set; }
                public object chat_client_sequence { get; set; }
                public string language { get; set; }
                public List<object> notified_user_ids { get; set; }
                public string privacy { get; set; }
                public List<Attachment> attachments { get; set; }
                public LikedBy liked_by { get; set; }
                public string content_excerpt { get; set; }
                /// <summary>
                /// Read only by the all-company filter, which drops messages where this is set.
                /// </summary>
                public object group_created_id { get; set; }
                public string AttachmentUrl { get; set; }
            }
            /// <summary>
            /// feed_name gives the group label, and current_user_id gives the folder for saved
            /// files.
            /// </summary>
            public class Meta
            {
                public bool older_available { get; set; }
                public int requested_poll_interval { get; set; }
                public Realtime realtime { get; set; }
                public object last_seen_message_id { get; set; }
                public long current_user_id { get; set; }
                public List<object> followed_references { get; set; }
                public List<object> ymodules { get; set; }
                public object newest_message_details { get; set; }
                public string feed_name { get; set; }
                public string feed_desc { get; set; }
                public bool direct_from_body { get; set; }
            }

            public class Name
            {
                public string full_name { get; set; }
                public string permalink { get; set; }
                public object user_id { get; set; }
                public int network_id { get; set; }
            }

            public class Realtime
            {
                public string uri { get; set; }
                public string authentication_token { get; set; }
                public string channel_id { get; set; }
            }

            /// <summary>
            /// Top level of one page: messages, the user and other references they point to, and
            /// meta.
            /// </summary>
            public class Root
            {
                public List<Message> messages { get; set; }
                public List<Reference> references { get; set; }
                public Meta meta { get; set; }
            }

            public class Ymodule
            {
                public string web_app_id { get; set; }
                public string app_id { get; set; }
                public string icon_url { get; set; }
            }
        }
        private class Attachments
        {
            public string FullName { get; set; }
            public bool IsImage { get; set; }
            public string Id { get; set; }
            public string MessageId { get; set; }
        }
        /// <summary>
        /// Entries in a page's references. GetMyFeed matches id against a message's sender_id to
        /// get full_name and mugshot_url.
        /// </summary>
        private class Reference
        {
            public string type { get; set; }
            public long id { get; set; }
            public int network_id { get; set; }
            public string name { get; set; }
            public string full_name { get; set; }
            public string job_title { get; set; }
            public long? sender_id { get; set; }
            public long? thread_id { get; set; }
            public string message_type { get; set; }
            public string mugshot_url { get; set; }
        }
        /// <summary>
        /// Reads the numeric group id from one of two URL forms. Any throw inside is turned into
        /// errMsg "Invalid url" and false.
        /// </summary>
        public bool ExtractGroupId(string url, out double groupId)
        {
            groupId = 0;
            try
            {
                // Contains check on the lower-cased whole string. A URL in this form carries the
                // id in its fragment.
                if (url.ToLower().IndexOf("www.yammer.com") > -1)
                {
                    string query = new Uri(url).Fragment;
                    if (query.StartsWith("#"))
                    {
                        query = query.Substring(1);
                    }
                    var query_dictionary = HttpUtility.ParseQueryString(query);

                    groupId = Convert.ToDouble(query_dictionary["feedId"]);
                    return true;
                }
                else
                {
                    // Takes the path segment after "/groups/". A URL without it leaves Split with
                    // one element, so index [1] throws and the catch reports "Invalid url".
                    var encodedGroupId = url.Split(new[] { "/groups/" }, StringSplitOptions.None)[1].Split('/')[0];

                    if (encodedGroupId == null)
                    {
                        throw new ArgumentException("Group identifier not found in the URL");
                    }

                    // Pads the segment to a multiple of four for base64. Example: length 10 gives
                    // (4 − 2) % 4 = 2 '=' signs; length 12 gives 0.
                    byte[] base64EncodedBytes = Convert.FromBase64String(
                            encodedGroupId.PadRight(encodedGroupId.Length + (4 - encodedGroupId.Length % 4) % 4, '='));
                    // The decoded text must be JSON, and its "id" value becomes the group id; a
                    // missing id gives 0.
                    var group = JObject.Parse(Encoding.UTF8.GetString(base64EncodedBytes));

                    groupId = Convert.ToDouble(group["id"]?.ToString());
                    return true;
                }
            }
            catch (Exception)
            {
                errMsg = "Invalid url";
                return false;
            }
        }
        /// <summary>
        /// Describes the connector to the caller: its title, refresh interval in milliseconds, and
        /// required input fields.
        /// </summary>
        private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
            result.Add("title", "Engage");
            result.Add("refresh", MinRefresh);
            result.Add("fields", GetInputFields());
            result.Add("status", "success");
            return result;
        }
        /// <summary>
        /// Single source of the input field list, used both to advertise the form and to validate
        /// posted bodies. Each Id must match a property name that GetFeeds reads from the body.
        /// </summary>
        private List<Field> GetInputFields()
        {
            var fields = new List<Field>();
            fields.Add(new Field { Id = "Login", Title = "Login", Type = "text", Key = "", Optional = false, ReadOnly = true });
            fields.Add(new Field { Id = "Password", Title = "Password", Type = "password", Key = "", Optional = false, ReadOnly = true });
            fields.Add(new Field { Id = "AccessToken", Title = "Engage Access Token", Type = "password", Key = "", Optional = false, ReadOnly = true });
            fields.Add(new Field { Id = "ClientId", Title = "Client Id", Type = "text", Key = "", Optional = false, ReadOnly = true });
            fields.Add(new Field { Id = "GroupUrl", Title = "URL", Type = "text", Key = "", Optional = false, ReadOnly = true });
            return fields;
        }
        /// <summary>
        /// One returned feed row. The list of rows is also serialized to derive the lastTime token.
        /// </summary>
        private class Item
        {
            public string Message { get; set; }
            public string Group { get; set; }
            public string CreatedBy { get; set; }
            public string CreatedDate { get; set; }
            public string ReactionsCount { get; set; }
            public string Attachment { get; set; }
            public string RichMessage { get; set; }
            public string ProfileURL { get; set; }

        }
        /// <summary>
        /// Set by GetMyFeedResponse on each page and read by GetFeeds when building rows.
        /// </summary>
        string groupName = string.Empty;
        /// <summary>
        /// Set by GetMyFeed after a full page and cleared by GetMyFeedResponse once olderThan has
        /// been appended.
        /// </summary>
        bool reCall;
        /// <summary>
        /// Written by GetMyFeedResponse from the raw page, then read by GetMyFeed right after, to
        /// build the next older_than.
        /// </summary>
        long oldestMessageId;
    }
}
