/*
 * Serves a feed request: the posted JSON names a group (by ID or by group URL) and gives an access
 * token, the group's feed is fetched and turned into Item records, and the first attachment image
 * of each kept post is downloaded into a per-group folder under path. A short representation of
 * the serialized items is compared with the lastTime the caller sent, so an unchanged feed returns
 * only a noChanges flag. Otherwise a second request fetches the group's name, which is set on
 * every item before the items and the new lastTime are returned. GetFeeds overwrites the instance
 * fields path and DataFeedPath, so later code on the same page instance sees the group folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;

namespace DallaFen
{
    public partial class Workplace : System.Web.UI.Page, IRequiresSessionState
    {
        /// <summary>
        /// Resolves both paths to absolute form and checks, ignoring case, that the candidate
        /// starts with the root plus a trailing separator. The separator keeps a sibling such as
        /// C:\feeds2 from passing for C:\feeds, and a candidate like C:\feeds\Group_..\x resolves
        /// to C:\x and fails. A null or empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string candidatePath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(candidatePath);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The image URL of an attachment (media.image.src) and a file name from it; an image
        /// type outside validExtensions gives empty values, so nothing is downloaded.
        /// </summary>
        private void GetAttachmentURL(dynamic attachment, out string imagePath, out string fileName)
        {
            Utils.GetAttachmentImage(attachment, validExtensions, out imagePath, out fileName);
        }
        /// <summary>
        /// Fills and returns the caller's result dictionary. Each exit adds either a status of
        /// success or a message carrying errorMsg, which comes from validation or a failed request.
        /// Exceptions are caught and reported in the dictionary rather than thrown.
        /// </summary>
        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            try
            {

                using (StreamReader streamReader = new StreamReader(Request.InputStream))
                {

                    // Parse throws on a body that is not a JSON object, and the catch below turns
                    // that into a message.
                    dynamic json = JObject.Parse(streamReader.ReadToEnd());

                    if (json != null && Utils.ValidateJsonProperties(json, GetInputFields(), out errorMsg))
                    {
                        dynamic dataWorkPlace = null;
                        String workPlaceID = "";
                        if (Convert.ToString(json.WorkPlaceURL.Value).ToLower().Contains("/groups/"))
                        {
                            // Takes the segment right after "/groups/", in any case, so
                            // ".../groups/123/about" yields "123".
                            workPlaceID = System.Text.RegularExpressions.Regex.Split((string)json.WorkPlaceURL.Value, "/groups/", System.Text.RegularExpressions.RegexOptions.IgnoreCase)[1].Split('/')[0];
                        }
                        else
                        {
                            // A value without /groups/ is taken as the group ID as it stands.
                            workPlaceID = json.WorkPlaceURL.Value;
                        }

                        string url = baseWorkPlaceURL + workPlaceID + "/feed?fields=" + wpFields + "&access_token=" + json.AccessToken.Value;

                        string responseString;

                        // On failure errorMsg is set and control falls through to the message near
                        // the end of the method.
                        if (Utils.SendRequest(HttpMethod.Get, url, out responseString, out errorMsg))
                        {
                            dataWorkPlace = JsonConvert.DeserializeObject(responseString);
                            if (dataWorkPlace != null && dataWorkPlace["data"] != null)
                            {
                                String folderName = "Group_";
                                // The folder name joins a fixed prefix with an ID taken from the
                                // request, so the containment check rejects IDs that would resolve
                                // outside path.
                                string groupFolder = Path.Combine(path, folderName + workPlaceID);
                                if (!IsInsideFolder(path, groupFolder))
                                {
                                    errorMsg = "Invalid group ID";
                                    result.Add("message", errorMsg);
                                    return result;
                                }
                                // Both fields are overwritten so that downloads land in the group
                                // folder and attachment URLs carry the same subfolder.
                                path = groupFolder;
                                DataFeedPath = DataFeedPath + "/" + folderName + workPlaceID;

                                List<Item> items = new List<Item>();
                                // Counting starts at 1, so posts are kept while the count is at
                                // most FeedLimit. With FeedLimit 5, the first five posts become
                                // items and later ones are iterated but skipped.
                                int totalCount = 1;

                                foreach (var feed in dataWorkPlace["data"])
                                {
                                    string dateTime = feed.created_time.ToString();
                                    if (totalCount <= FeedLimit)
                                    {
                                        string imagePath = "";
                                        string fileName = "";
                                        string attachmentURL = "";
                                        if (feed.attachments != null && feed.attachments["data"] != null)
                                        {
                                            // Only the first attachment of a post is used. If the
                                            // download fails, attachmentURL stays empty and the
                                            // post is still kept.
                                            GetAttachmentURL(feed.attachments["data"][0], out imagePath, out fileName);
                                            if (Utils.DownloadFile(imagePath, fileName, path, ref errorMsg))
                                            {
                                                attachmentURL = DataFeedPath + "/" + fileName;
                                            }
                                        }

                                        items.Add(new Item
                                        {
                                            Text = Utils.ConvertMarkdownToHtml(Convert.ToString(feed == null || feed.message == null ? "" : feed.message)),
                                            CreatedAt = feed == null || feed.created_time == null ? "" : Convert.ToDateTime(dateTime).ToString(Utils.feedDateTimeFormat),
                                            AttachmentURL = attachmentURL,
                                            PostFrom = feed == null || feed.from == null || feed.from.name == null ? "" : feed.from.name
                                        });
                                        totalCount = totalCount + 1;
                                    }

                                }

                                // The representation of the serialized item list works as a change
                                // marker. The client sends it back as lastTime, and an equal value
                                // returns early before the second request is made.
                                string newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
                                if (json.lastTime != null)
                                {
                                    if (!String.IsNullOrEmpty(json.lastTime.Value) && newLastTime == json.lastTime.Value.ToString()) {
                                        result.Add("noChanges", "true");
                                        result.Add("status", "success");
                                        if (Utils.isDebug)
                                        {
                                            result.Add("logs", new Dictionary<string, object>() { { "DEBUG", "No change in the feed"} });
                                        }
                                        return result;
                                    }
                                }
                                // This second request reads the group's details, and only the name
                                // is used.
                                url = baseWorkPlaceURL + workPlaceID + "?fields=name,description,privacy,member_count&access_token=" + json.AccessToken.Value;
                                // If this request fails, the collected items are not returned; the
                                // method falls through to the message below.
                                if (Utils.SendRequest(HttpMethod.Get, url, out dataWorkPlace, out errorMsg, null, "application/json"))
                                {
                                    if (dataWorkPlace != null && dataWorkPlace["name"] != null && dataWorkPlace["name"].Value != null)
                                    {
                                        // The same group name is written to every item, since all
                                        // of them come from one group's feed.
                                        items.ForEach(c =>
                                        {
                                            c.GroupName = dataWorkPlace["name"].Value;
                                        });
                                    }
                                    result.Add("model", Utils.GetProperties<Item>());
                                    result.Add("items", items);
                                    result.Add("lastTime", newLastTime);
                                    result.Add("status", "success");

                                    return result;
                                }

                            }
                        }
                        result.Add("message", errorMsg);
                        return result;
                    }
                    result.Add("message", errorMsg);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The exception text goes to both logs and message. Unlike the no-change branch,
                // logs is added here whether or not Utils.isDebug is set.
                result.Add("logs", new Dictionary<string, object>() { { "DEBUG", ex.Message} });
                result.Add("message", ex.Message);
                return result;
            }
        }
    }
}
