/*
 * Serves as an HTTP endpoint for an X (Twitter) feed connector. It either describes the
 * connector's input fields or fetches an account's recent original posts and turns them into a
 * list of feed items. Page_Load picks the branch from the "query" parameter. GetFeeds reads a JSON
 * body and derives a username from it, gets a bearer token with the client-credentials grant,
 * searches recent posts, looks up the author's profile and downloads images into a per-user
 * folder. The fields path, DataFeedPath, errorMsg and result are shared per page instance, and
 * GetFeeds appends the username to both paths before any download uses them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace DallaFen
{
    public partial class Twitter : Page
    {
        /// <summary>
        /// Out target of the validation and request helpers; after a failing call, whatever that
        /// call wrote here becomes the response "message".
        /// </summary>
        string errorMsg = string.Empty;
        /// <summary>
        /// Disk folder for downloaded images; GetFeeds appends the username, so each request gets
        /// its own subfolder.
        /// </summary>
        string path = WebConfigurationManager.AppSettings["DataPath"] + @"Connectors\\Twitter\";
        /// <summary>
        /// Relative URL prefix handed back to clients for the downloaded files, kept parallel to
        /// path.
        /// </summary>
        string DataFeedPath = "Custom/Data/Connectors/Twitter";
        readonly string baseURL = "https://api.twitter.com/2/";
        readonly string oAuthURL = "https://api.twitter.com/oauth2/token";
        /// <summary>
        /// Sent to the client as the "refresh" value in the fields description.
        /// </summary>
        public static int MinRefresh = 900000;
        /// <summary>
        /// Appended after max_results=, so each search asks for up to 20 posts.
        /// </summary>
        public static int dataFeedXCount = 20;
        /// <summary>
        /// Single response object for the request; every branch adds its keys once and returns it,
        /// since Dictionary.Add throws on a repeated key.
        /// </summary>
        Dictionary<string, object> result = new Dictionary<string, object>();

        protected void Page_Load(object sender, EventArgs e)
        {
            // Ends in "max_results=" so that GetFeeds can append the count.
            string tweetURL = this.baseURL + "tweets/search/recent?tweet.fields=text,attachments,author_id,created_at,geo,id,lang,public_metrics,referenced_tweets&expansions=referenced_tweets.id,attachments.media_keys&media.fields=preview_image_url,url,type" + "&max_results=";
            // Only query=fields returns the field description; any other value, or none, runs the
            // feed fetch, which reads the request body.
            if (Request.Params["query"] == "fields")
                Utils.SendResponse(Response, GetQueryFields(result));

            else
                Utils.SendResponse(Response, GetFeeds(Request, result, tweetURL));
        }

        Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
            result.Add("title", "X");
            result.Add("fields", GetInputFields());
            result.Add("refresh", MinRefresh);
            result.Add("status", "success");
            return result;
        }

        /// <summary>
        /// Field Ids match the body properties that GetFeeds reads (Login, Key, Secret), so
        /// validation checks exactly what is used later.
        /// </summary>
        List<Field> GetInputFields()
        {
            return new List<Field>() {
                        new Field() { Id = "Login", Title = "URL", Type="text", Key="", Optional=false, ReadOnly=true},
                        new Field() { Id = "Key", Title = "Key", Type="password", Key="", Optional=false, ReadOnly=true},
                        new Field() { Id = "Secret", Title = "Secret", Type="password", Key="", Optional=false, ReadOnly=true}
            };
        }

        Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result, string tweetURL)
        {
            try
            {
                using (var tr = new StreamReader(Request.InputStream))
                {
                    dynamic jsonObj = JObject.Parse(tr.ReadToEnd());

                    // A validation failure returns only a message, with no "status" key.
                    if (jsonObj == null || !Utils.ValidateJsonProperties(jsonObj, GetInputFields(), out errorMsg))
                    {
                        result.Add("message", errorMsg);
                        return result;
                    }
                    string username = jsonObj.Login.Value.ToLower().IndexOf("https://") >= 0 ? GetUsernamefromURL(jsonObj.Login.Value.ToLower()) : jsonObj.Login.Value.Replace("@", "");
                    // Limits the name to letters, digits and underscores, because it becomes a
                    // folder name and is placed unencoded in the search query.
                    if (string.IsNullOrEmpty(username) || !Regex.IsMatch(username, @"^[a-zA-Z0-9_]+$"))
                    {
                        result.Add("message", "Invalid UserName");
                        return result;
                    }
                    // Both the disk path and the public prefix gain the username before any image
                    // is downloaded.
                    path = Path.Combine(path, username);
                    DataFeedPath = DataFeedPath + "/" + username;
                    dynamic oAuthObj;

                    var credentials = jsonObj.Key.Value + ":" + jsonObj.Secret.Value;
                    // Builds a Basic credential from "Key:Secret" encoded as UTF-8 and then
                    // Base64.
                    var basicToken = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));

                    // On success, oAuthObj holds the parsed token response, whose access_token
                    // authorizes the two GET calls.
                    if (Utils.SendRequest(HttpMethod.Post, oAuthURL, out oAuthObj, out errorMsg, "grant_type=client_credentials", "application/x-www-form-urlencoded", null, "Basic", basicToken))
                    {
                        string accessToken = oAuthObj.access_token;
                        // Only the exclusion operators are URL-encoded; "(from:name)" is appended
                        // raw. The resulting query is "-is:retweet -is:reply -is:quote
                        // (from:name)", so only original posts are returned.
                        var tweetQuery = tweetURL + dataFeedXCount + "&query=" + HttpUtility.UrlEncode("-is:retweet -is:reply -is:quote ") + "(from:" + username + ")";

                        Dictionary<string, string> headers = new Dictionary<string, string>();
                        headers.Add("Authorization", "Bearer " + accessToken);

                        string responseJson = string.Empty;
                        string ProfileURL = string.Empty;
                        if (Utils.SendRequest(HttpMethod.Get, tweetQuery, out responseJson, out errorMsg, null, "", headers))
                        {
                            List<Item> items = new List<Item>();
                            var userName = string.Empty;
                            var displayName = string.Empty;
                            string attachmentUrl = string.Empty;
                            var tweetObj = JObject.Parse(responseJson);
                            // The search response has no "data" array when nothing matched.
                            if (tweetObj["data"] == null)
                            {
                                result.Add("message", @"Data unavailable on X");
                                return result;
                            }
                            // Every result comes from the same account, so the author_id of the
                            // first post is enough for a single profile lookup.
                            var userQuery = baseURL + "users?ids=" + tweetObj["data"][0]["author_id"] + "&user.fields=created_at,description,entities,id,location,name,pinned_tweet_id,profile_image_url,protected,url,username,verified,withheld&expansions=pinned_tweet_id";
                            string userResponseJson=string.Empty;
                            if (Utils.SendRequest(HttpMethod.Get, userQuery, out userResponseJson, out errorMsg, null, "", headers))
                            {
                                var userObj = JObject.Parse(userResponseJson);
                                var profileImageUrl = userObj["data"][0]["profile_image_url"].ToString();
                                string profileImageFileName = Utils.GetFilenameFromUrl(profileImageUrl);
                                // The profile image goes into a "Profile" subfolder; a download
                                // failure only changes errorMsg and does not stop the feed.
                                Utils.DownloadFile(profileImageUrl, profileImageFileName, Path.Combine(path, "Profile"), ref errorMsg);
                                userName = userObj["data"][0]["username"].ToString();
                                displayName = userObj["data"][0]["name"].ToString();
                                ProfileURL = DataFeedPath + "/Profile/" + profileImageFileName;
                            }

                            else
                            {
                                result.Add("message", errorMsg);
                                return result;
                            }

                            // Each post becomes one Item in API order.
                            foreach (var obj in tweetObj["data"])
                            {
                                var mediatype = string.Empty;
                                var filename = string.Empty;
                                // Reset for each post so that one post's photo cannot carry over
                                // to the next.
                                attachmentUrl = string.Empty;
                                // Only the first media key of a post is used; any further
                                // attachments, and attachments without media such as a poll, are
                                // ignored.
                                if (obj["attachments"]?["media_keys"] != null && !string.IsNullOrEmpty(obj["attachments"]["media_keys"][0].ToString()))
                                {
                                    // Finds the included media entry whose key matches the post's
                                    // first key; this is null when "includes" or "media" is
                                    // missing.
                                    var media = tweetObj["includes"]?["media"]?.SingleOrDefault(x => x["media_key"].ToString() == obj["attachments"]["media_keys"][0].ToString());
                                    mediatype = media?["type"]?.ToString() ?? "";
                                    // Only photos are downloaded and linked; other media types
                                    // leave AttachmentURL and AttachmentType empty.
                                    if (mediatype.ToLower() == "photo")
                                    {
                                        var imageFileURL = media["url"].ToString();
                                        filename = Utils.GetFilenameFromUrl(imageFileURL);
                                        Utils.DownloadFile(imageFileURL, filename, path, ref errorMsg);
                                        attachmentUrl = DataFeedPath + "/" + filename;
                                    }
                                }
                                // The text has newlines replaced and URLs removed, the date is
                                // reformatted to the feed format, and the counts are kept as
                                // strings.
                                items.Add(new Item()
                                {
                                    TweetBody = Utils.RemoveUrls(Utils.ReplaceNewlines(obj["text"].ToString())),
                                    CreatedAt = Convert.ToDateTime(obj["created_at"].ToString()).ToString(Utils.feedDateTimeFormat),
                                    AttachmentURL = attachmentUrl,
                                    AttachmentType = mediatype.ToLower() == "photo" ? mediatype : "",
                                    LikeCount = obj["public_metrics"]["like_count"].ToString(),
                                    ImpressionCount = obj["public_metrics"]["impression_count"].ToString(),
                                    ReTweetCount = obj["public_metrics"]["retweet_count"].ToString(),
                                    UserName = userName,
                                    DisplayName = displayName,
                                    ProfileURL = ProfileURL,
                                });
                            }
                            // A short fingerprint of the serialized items. The client sends it
                            // back as lastTime, so identical content gives an identical value.
                            var newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
                            // A first request carries no lastTime, so it always receives the full
                            // item list.
                            if (jsonObj.lastTime != null)
                            {
                                if (newLastTime == jsonObj.lastTime.Value.ToString())
                                {
                                    // When nothing changed, the response carries no items and
                                    // tells the client to keep what it has.
                                    result.Add("noChanges", "true");
                                    result.Add("status", "success");
                                    if (Utils.isDebug)
                                        result.Add("logs", new Dictionary<string, object>() { { "DEBUG", "No change in feed" } });
                                    return result;
                                }
                            }
                            // Alongside the items, the response describes the Item properties so
                            // the client can interpret each row.
                            result.Add("model", Utils.GetProperties<Item>());
                            result.Add("items", items);
                            result.Add("lastTime", newLastTime);
                            result.Add("status", "success");
                        }
                        else
                        {
                            result.Add("message", errorMsg);
                            return result;
                        }
                    }
                    else
                    {
                        result.Add("message", errorMsg);
                        return result;
                    }
                }
            }

            catch (HttpRequestException e)
            {
                // Failed HTTP calls that throw are reported as a message, without a "status" key.
                result.Add("message", e.Message);
                return result;
            }

            catch (Exception e)
            {
                // Any other exception, such as a missing JSON property, a bad date or malformed
                // JSON, ends the same way.
                result.Add("message", e.Message);
                return result;
            }
            // Reached only after the success branch has filled model, items, lastTime and status.
            return result;
        }

        public string GetUsernamefromURL(string url)
        {
            // The pattern is not anchored, so the first path segment after x.com or twitter.com,
            // with or without a www or mobile subdomain, is taken and anything after it is ignored.
            string pattern = @"https:\/\/(?:(?:www|mobile)\.)?(?:x\.com|twitter\.com)\/([a-zA-Z0-9_]+)";
            Regex regex = new Regex(pattern);
            Match match = regex.Match(url);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            return "";
        }

        /// <summary>
        /// One feed row per post; the account fields are repeated on every row.
        /// </summary>
        public class Item
        {
            public string TweetBody { set; get; }
            public string CreatedAt { set; get; }
            public string UserName { set; get; }
            public string DisplayName { set; get; }
            public string ReTweetCount { set; get; }
            public string LikeCount { set; get; }
            public string ImpressionCount { set; get; }
            public string ProfileURL { set; get; }
            public string AttachmentURL { set; get; }

            public string AttachmentType { set; get; }
        }
    }

}
