/*
 * Fetches the feed of a Facebook page or group named in a JSON request body, saves each post's
 * first attachment into a per-page folder, and returns the posts as Item records with the group
 * name added. GetFeeds reads and validates the body, gets an access token from the posted Key and
 * Secret, then calls the Graph feed endpoint. It compares a short representation of the built
 * items with the caller's lastTime and returns early when they match. IsInsideFeedFolder checks
 * the per-page folder before GetFeeds changes the shared path and DataFeedPath fields, and every
 * outcome is written into the caller's result dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.CodeDom;
using System.Data.SqlClient;
using System.Runtime.Remoting.Proxies;
using System.Web.UI;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Dynamic;


namespace DallaFen
{
    public partial class Facebook : Page, IRequiresSessionState
    {
        /// <summary>
        /// Results go into the supplied dictionary through Add, so a key the caller already set
        /// would throw; every failure path falls through to the single "message" entry at the end.
        /// </summary>
        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                dynamic requestData = JObject.Parse(sr.ReadToEnd());
                dynamic dataFacebook = null;

                if (requestData != null && Utils.ValidateJsonProperties(requestData, GetInputFields(), out errorMsg))
                {
                    string page = Convert.ToString(requestData.FacebookURL.Value).ToLower().Contains("https://www.facebook.com/")
                        ? System.Text.RegularExpressions.Regex.Split((string)requestData.FacebookURL.Value, @"https://www\.facebook\.com/", System.Text.RegularExpressions.RegexOptions.IgnoreCase)[1].Split('/')[0]
                        : requestData.FacebookURL.Value;
                    string token = "";
                    // The token stays empty if this call fails, and then the feed URL built on the
                    // next line is never requested.
                    GetFBAccessToken(requestData.Key.Value, requestData.Secret.Value, out token, out errorMsg);
                    string feedURL = baseFacebookURL + page + "/feed?fields=" + fbFields + "&access_token=" + token;
                    if (!string.IsNullOrEmpty(token))
                    {

                        if (Utils.SendRequest(HttpMethod.Get, feedURL, out string rawResponse, out errorMsg))
                        {
                            if (rawResponse != null)
                            {
                                dataFacebook = JsonConvert.DeserializeObject(rawResponse);
                            }

                            if (dataFacebook != null && dataFacebook["data"] != null)
                            {
                                string folderName = "Group_";
                                string groupPath = System.IO.Path.Combine(path, folderName + page);
                                // The page name comes from the request, so a value such as
                                // "../../x" would resolve outside path; such a name is rejected
                                // before any file is written.
                                if (!IsInsideFeedFolder(path, groupPath))
                                {
                                    errorMsg = "Invalid page name";
                                    result.Add("message", errorMsg);
                                    return result;
                                }
                                // Both fields are changed only after the check passes, so
                                // downloads land in the page folder and attachment URLs point to
                                // it.
                                path = groupPath;
                                this.DataFeedPath += "/" + folderName + page;

                                var items = new List<Item>();
                                int itemId = 1;
                                // Every post is visited, but only the first FeedLimit posts become
                                // items, because itemId counts only the posts that were kept.
                                foreach (var post in dataFacebook.data)
                                {
                                    DateTime createdTime = Convert.ToDateTime(post.created_time);
                                    if (itemId <= FeedLimit)
                                    {
                                        string imagePath = "";
                                        string logName = "";
                                        string attachmentURL = "";
                                        if (post.attachments != null && post.attachments.data != null)
                                        {

                                            // Only the first attachment of a post is used.
                                            GetAttachmentURL(post.attachments.data[0], out imagePath, out logName);

                                            // A failed download leaves attachmentURL empty, but
                                            // the post is still added.
                                            if (Utils.DownloadFile(imagePath, logName, path, ref errorMsg))
                                            {
                                                attachmentURL = this.DataFeedPath + "/" + logName;
                                            }

                                        }

                                        var postDetail = new Item()
                                        {
                                            Text = Utils.ConvertMarkdownToHtml(Convert.ToString(((post == null) || (post.message == null)) ? "" : post.message)),
                                            CreatedAt = ((post == null) || (post.created_time == null)) ? "" : createdTime.ToString(Utils.feedDateTimeFormat),
                                            AttachmentURL = attachmentURL,
                                            PostFrom = ((post == null) || (post.from == null) || (post.from.name == null)) ? "" : post.from.name,

                                        };
                                        items.Add(postDetail);
                                        itemId++;
                                    }
                                }
                                // GroupName is not yet set at this point, so the change marker
                                // depends only on post text, time, attachment and author.
                                string newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
                                //********** Check DATA CHANGE ***********
                                if (requestData.lastTime != null && newLastTime == requestData.lastTime.Value.ToString())
                                {
                                    result.Add("noChanges", "true");
                                    result.Add("status", "success");
                                    if (Utils.isDebug)
                                    {
                                        result.Add("logs", new Dictionary<string, object>
                                        {
                                            { "DEBUG", "No change in the feed" }
                                        });
                                    }
                                    return result;
                                }
                                string groupUrl = baseFacebookURL + page + "?fields=name,description,privacy,member_count&access_token=" + token;
                                // A failure here does not stop the success response; the items are
                                // returned with GroupName unset.
                                if (Utils.SendRequest(HttpMethod.Get, groupUrl, out dataFacebook, out errorMsg))
                                {
                                    if (dataFacebook != null && dataFacebook["name"] != null && dataFacebook["name"].Value != null)
                                    {
                                        items.ForEach(item => item.GroupName = dataFacebook["name"].Value);

                                    }
                                }

                                result.Add("model", Utils.GetProperties<Item>());
                                result.Add("items", items);
                                result.Add("lastTime", newLastTime);
                                result.Add("status", "success");
                                return result;
                            }
                        }
                    }

                }
            }
            // Reached when validation fails, the token is empty, the feed request fails, or the
            // response has no "data"; errorMsg holds the last error that was set.
            result.Add("message", errorMsg);
            return result;
        }

        /// <summary>
        /// Both paths are made absolute. The root gets exactly one trailing separator, so a sibling
        /// such as "C:\Feeds2\x" does not match "C:\Feeds", and a target equal to the root itself
        /// also fails.
        /// </summary>
        private static bool IsInsideFeedFolder(string baseFolder, string target)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(target);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // An invalid path, for example one with illegal characters, makes GetFullPath
                // throw and is treated as outside the folder.
                return false;
            }
        }
    }
}
