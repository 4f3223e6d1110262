/*
 * Serves a connector page that either describes its own input fields or, given a JSON body with an
 * API key, a board URL or id and a group name, fetches that group's items from the remote GraphQL
 * endpoint and returns them as a model list of column names plus one dictionary of string values
 * per item. Page_Load picks the path from the "query" parameter. GetFeeds then chains board id
 * extraction, group id lookup and item loading; each step stops the chain by returning false after
 * recording a message in the shared errMsg field. Each status colour gets a solid PNG written once
 * to the data folder and referenced by path in the row. A short representation of the result is
 * compared with the caller's lastTime so that an unchanged feed returns only a noChanges flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Web;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;


namespace DallaFen
{
    /// <summary>
    /// Monday Connector
    /// </summary>
    public partial class Monday : System.Web.UI.Page
    {
        /// <summary>
        /// Folder on disk where status images are written. The DataPath setting is concatenated
        /// directly, so it must end in a separator for Connectors to be a subfolder.
        /// </summary>
        private string _filePath = System.Web.Configuration.WebConfigurationManager.AppSettings["DataPath"] + @"Connectors\Monday";
        private string _dataFeedPath = "BRILAREN_CONTENT/Connectors/Monday";

        /// <summary>
        /// Sent back unchanged as the "refresh" value in the fields description.
        /// </summary>
        public static int MinRefresh = 900000;
        static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Shared by the helper methods: whichever step fails last sets it, and GetFeeds reads it
        /// when the chain returns false.
        /// </summary>
        private string errMsg = string.Empty;

        /// <summary>
        /// Spliced into the items_page limit, so only the first page of up to this many items is
        /// requested; no cursor is followed.
        /// </summary>
        private readonly string ItemLimit = "50";

        protected void Page_Load(object sender, EventArgs e)
        {
            var result = new Dictionary<string, object>();
            // Only query=fields returns the field description; any other value, or none, is
            // treated as a feed request.
            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
                return;
            }

            Utils.SendResponse(Response, GetFeeds(Request, result));
        }

        /// <summary>
        /// Fills the dictionary passed in rather than a new one and marks it successful.
        /// </summary>
        private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
            result.Add("title", "Monday");
            result.Add("refresh", MinRefresh);
            result.Add("fields", GetInputFields());
            result.Add("status", "success");
            return result;
        }

        /// <summary>
        /// Used both to describe the connector and, in GetFeeds, to validate the posted JSON, so
        /// the two stay in step.
        /// </summary>
        private List<Field> GetInputFields()
        {
            return new List<Field>()
            {
                new Field(){Id = "ApiKey", Title = "ApiKey", Type = "password", Key = "", Optional = false, ReadOnly = true},
                new Field(){Id = "Url", Title = "Url", Type = "text", Key = "", Optional = false, ReadOnly = true},
                new Field(){Id = "GroupName", Title = "Group Name", Type = "text", Key = "", Optional = false, ReadOnly = true},
            };
        }

        /// <summary>
        /// Reads the posted JSON, runs the three lookups in order and returns either the feed, a
        /// noChanges marker or a message.
        /// </summary>
        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            try
            {

                // A body that is not valid JSON makes JObject.Parse throw, which lands in the
                // catch below.
                using (StreamReader sr = new StreamReader(Request.InputStream))
                {
                    dynamic Params = JObject.Parse(sr.ReadToEnd());
                    if (Params != null && Utils.ValidateJsonProperties(Params, GetInputFields(), out errMsg))
                    {
                        string apiKey = (Params.ApiKey).ToString();
                        string lastTime = Params.lastTime != null ? Params.lastTime.Value.ToString() : "";
                        string boardid = null;
                        string groupid = null;
                        // The order matters because the group query needs the board id and the
                        // items query needs the group id; short-circuiting stops at the first
                        // failure. On success result is replaced by the dictionary from
                        // GetGroupItems, and the one passed in is dropped.
                        if (GetBoardIdFromUrl(Params.Url.ToString(), out boardid) && GetGroupId(Params.GroupName.ToString(), apiKey, boardid, out groupid) && GetGroupItems(boardid, groupid, apiKey, out result))
                        {
                            // Computed before status and lastTime are added, so it covers only
                            // model and items, the same content the caller's earlier lastTime was
                            // built from.
                            var modelString = Utils.GetShortRepresentation(JsonConvert.SerializeObject(result));
                            if (lastTime == modelString)
                            {
                                // When the data is unchanged, the model and items are not resent.
                                result = new Dictionary<string, object>
                                {
                                    ["noChanges"] = "true",
                                    ["status"] = "success"
                                };
                                if (Utils.isDebug)
                                    result.Add("logs", new Dictionary<string, object> { ["DEBUG"] = "No change in feed" });
                                return result;
                            }
                            result.Add("lastTime", modelString);
                            result.Add("status", "success");
                            return result;
                        }
                    }
                }
                // This is reached when validation, board lookup, group lookup or item loading
                // fails. Each of those sets errMsg.
                result.Add("message", Utils.LimitErrMessageCount(errMsg));
                return result;

            }
            catch (Exception ex)
            {
                // Like the failure path above, this returns a message without a status key.
                result.Add("message", Utils.LimitErrMessageCount(ex.Message));
                return result;
            }
        }

        /// <summary>
        /// Accepts either a bare number or any text containing boards/ followed by digits. For
        /// example ".../boards/123456/views/7" gives "123456". Parsing through long means only
        /// digits reach the GraphQL query, and leading zeros are dropped ("007" becomes "7").
        /// Digits too large for long fall through to the message.
        /// </summary>
        private bool GetBoardIdFromUrl(string url, out string boardid)
        {
            boardid = null;
            try
            {
                if (long.TryParse(url, out long id))
                {
                    boardid = id.ToString();
                    return true;
                }

                // Regex.Match returns the first occurrence, so the first boards/<digits> in the
                // URL wins.
                string pattern = @"boards/(\d+)";
                var boardIdMatch = Regex.Match(url, pattern);
                if (boardIdMatch.Success && long.TryParse(boardIdMatch.Groups[1].Value, out long extractedBoardId))
                {
                    boardid = extractedBoardId.ToString();
                    return true;
                }
                errMsg = "Please check for url or board id";
                return false;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fetches every group of the board and picks the first whose title equals the given name
        /// exactly, with case-sensitive ordinal comparison. If two groups share a title, the
        /// earlier one in the response is used.
        /// </summary>
        private bool GetGroupId(string groupname, string apiKey, string boardId, out string groupid)
        {
            groupid = string.Empty;
            try
            {
                string query = @"query{ boards(ids: " + boardId + ") {groups {id title}}}";
                string rawResponse = SendGraphQLRequest(query, apiKey);
                // Null means SendGraphQLRequest failed and already set errMsg; this line replaces
                // that detail with a generic message.
                if (rawResponse == null)
                {
                    errMsg = "No record found!";
                    return false;
                }

                var responseJson = JObject.Parse(rawResponse);
                // Only the first board in the response is examined. The null-conditional chain
                // yields null when data or groups is missing, for example in an error-only
                // response.
                var boardGroups = responseJson["data"]?["boards"]?[0]?["groups"] as JArray;

                if (boardGroups == null || !boardGroups.Any())
                {
                    errMsg = "No groups found for the specified board.";
                    return false;
                }

                foreach (var group in boardGroups)
                {
                    if (group["title"]?.ToString() == groupname)
                    {
                        groupid = group["id"]?.ToString();
                        return true;
                    }
                }
                errMsg = "No group found with name " + groupname + ".";
                return false;
            }
            catch (Exception e)
            {
                // Any exception here, including a parse error, is reported as a board id problem.
                errMsg = "Check for board id in url";
                return false;
            }
        }

        /// <summary>
        /// Builds the column model from the first item, then one row per item whose values line up
        /// with that model by position.
        /// </summary>
        private bool GetGroupItems(string boardid, string groupid, string apiKey, out Dictionary<string, object> result)
        {
            result = new Dictionary<string, object>();
            try
            {
                // The triple backslash puts \" into this C# string. Once SendGraphQLRequest
                // wraps the query in a JSON string literal, that decodes to a plain quote around
                // the group id. Writing a bare quote here would end the JSON string early.
                string itemsQuery = @"query{boards(ids: " + boardid + ") {groups(ids: \\\"" + groupid + "\\\") {items_page (limit:" + ItemLimit + "){items {name creator{name} column_values{...on StatusValue  {label_style{color}}...on LastUpdatedValue {updater{name}}... on BoardRelationValue {display_value}} column_values {type text column {type title}}}}}}}";
                // Null falls through to return false, leaving the errMsg set by
                // SendGraphQLRequest.
                string itemsRawData = SendGraphQLRequest(itemsQuery, apiKey);
                if (itemsRawData != null)
                {
                    var responseJson = JObject.Parse(itemsRawData);
                    // If there is no group or no items_page, items is null and the cast below
                    // throws. The catch then reports the exception message.
                    var items = responseJson["data"]?["boards"]?[0]?["groups"]?[0]?["items_page"]["items"];
                    // A group with no items gives an empty feed.
                    if (((JArray)items).Count > 0)
                    {
                        // Index 0 is always Name. Each kept column adds its title, and status,
                        // last_updated and creation_log columns add a second name right after it.
                        // The row loop below advances colCount in the same pattern, so every item
                        // must list its columns in the same order as the first item.
                        var propertyName = new List<string> { "Name" };
                        var groupItems = new List<dynamic>();
                        // Columns of these types appear neither in the model nor in any row.
                        var skippedColumnTypes = new HashSet<string>
                        {
                            "formula",
                            "file",
                            "progress",
                            "subtasks",
                            "text",
                            "mirror",
                            "color_picker",
                            "button",
                            "board_relation",
                            "doc",
                        };
                        // The header is taken from the first item only.
                        var columnValues = items[0]?["column_values"];
                        foreach (var columnValue in columnValues)
                        {
                            string type = columnValue["column"]["type"].ToString();
                            if (!skippedColumnTypes.Contains(type))
                            {
                                // Example: columns status "Stage", date "Due", last_updated
                                // "Updated" give the model Name, Stage, Stage_status_path, Due,
                                // Updated, Last Updater.
                                propertyName.Add(columnValue["column"]["title"].ToString());
                                if (columnValue["column"]["type"].ToString() == "status")
                                {
                                    propertyName.Add(columnValue["column"]["title"] + "_status_path");
                                }
                                if (columnValue["column"]["type"].ToString() == "last_updated")
                                {
                                    propertyName.Add("Last Updater");
                                }
                                if (columnValue["column"]["type"].ToString() == "creation_log")
                                {
                                    propertyName.Add("Creator");
                                }
                            }
                        }

                        foreach (var item in items)
                        {
                            Item row = new Item();
                            string name = item["name"].ToString();
                            string creator = string.Empty;
                            // The item-level creator is captured here because the creation_log
                            // column fills its second slot with it.
                            if (!string.IsNullOrEmpty(item["creator"].ToString()) && item["creator"]["name"] != null && !string.IsNullOrEmpty(item["creator"]["name"].ToString()))
                                creator = item["creator"]["name"].ToString();
                            var columns = item["column_values"];

                            row.SetProperty<string>(propertyName[0], name);
                            // Starts at 1 because slot 0 holds the name.
                            int colCount = 1;
                            foreach (var column in columns)
                            {
                                string type = column["type"].ToString();
                                if (!skippedColumnTypes.Contains(type))
                                {
                                    if (type == "last_updated")
                                    {
                                        // The text must be "yyyy-MM-dd HH:mm:ss" followed by "
                                        // UTC". The suffix is stripped before the exact parse, and
                                        // any other shape throws and fails the whole feed through
                                        // the catch. This column uses two model slots: the time,
                                        // then the updater's name.
                                        DateTime updatedTime = DateTime.ParseExact((column["text"]).ToString().Replace(" UTC", ""), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                        row.SetProperty<string>(propertyName[colCount], updatedTime.ToString(Utils.feedDateTimeFormat));
                                        colCount += 1;
                                        row.SetProperty<string>(propertyName[colCount], (column["updater"]["name"]).ToString());
                                    }
                                    else if (type == "date")
                                    {
                                        // An empty date becomes "". Otherwise Convert.ToDateTime
                                        // parses the text with the current culture.
                                        row.SetProperty<string>(propertyName[colCount], string.IsNullOrEmpty(column["text"].ToString()) ? "" : Convert.ToDateTime(column["text"]).ToString(Utils.feedDateFormat));
                                    }
                                    else if (type == "creation_log")
                                    {
                                        // Parsed the same way as last_updated; its second slot
                                        // gets the item creator captured above.
                                        DateTime createdTime = DateTime.ParseExact((column["text"]).ToString().Replace(" UTC", ""), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                                        row.SetProperty<string>(propertyName[colCount], createdTime.ToString(Utils.feedDateTimeFormat));
                                        colCount += 1;
                                        row.SetProperty<string>(propertyName[colCount], creator);
                                    }
                                    else if (type == "timeline" && !string.IsNullOrEmpty(column["text"].ToString()))
                                    {
                                        var dateArray = (column["text"]).ToString().Replace(" - ", ",").Split(',');
                                        DateTime starttime = DateTime.ParseExact(dateArray[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                                        DateTime endtime = DateTime.ParseExact(dateArray[1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                                        row.SetProperty<string>(propertyName[colCount], starttime.ToString(Utils.feedDateFormat) + " - " + endtime.ToString(Utils.feedDateFormat));
                                    }
                                    else if (type == "board_relation" && !string.IsNullOrEmpty(column["display_value"].ToString()))
                                    {
                                        row.SetProperty<string>(propertyName[colCount], column["display_value"].ToString());
                                    }
                                    else if (type == "checkbox")
                                    {
                                        // Any non-empty text counts as checked.
                                        row.SetProperty<string>(propertyName[colCount], string.IsNullOrEmpty(column["text"].ToString()) ? "false" : "true");
                                    }
                                    else
                                    {
                                        row.SetProperty<string>(propertyName[colCount], column["text"].ToString());
                                    }

                                    // After the label text is stored, the status column's second
                                    // slot gets the image path. If the image cannot be made, that
                                    // key is left out of this row.
                                    if (type == "status")
                                    {
                                        colCount += 1;
                                        // The colour without "#" becomes the file name, while the
                                        // full colour string is what gets parsed into a Color.
                                        var statusColor = column["label_style"]["color"].ToString().Replace("#", "");

                                        if (CreateStatusImage(column["label_style"]["color"].ToString(), statusColor))
                                        {
                                            row.SetProperty<string>(propertyName[colCount], _dataFeedPath + "/" + statusColor + ".png");
                                        }
                                    }
                                    // Moves past the column's last slot, so the next kept column
                                    // lands on its own model index.
                                    colCount += 1;
                                }
                            }

                            // Each row is a dictionary keyed by model names, so two columns with
                            // the same title collapse to one key and the later value wins.
                            groupItems.Add(row.GetProperties());

                        }
                        if (groupItems.Count > 0)
                        {
                            result.Add("model", propertyName);
                            result.Add("items", groupItems);
                            return true;
                        }

                    }
                    else
                    {
                        // An empty group still succeeds, with a model containing only Name and no
                        // rows.
                        result.Add("model", new List<string> { "Name" });
                        result.Add("items", new List<dynamic>());
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Files are cached by name: an existing PNG for the colour is reused without being
        /// checked. Otherwise a 1080 by 480 image filled with the colour is saved. An unparseable
        /// colour makes FromHtml throw, which returns false.
        /// </summary>
        private bool CreateStatusImage(string hexColor, string hexColorName)
        {
            try
            {
                if (File.Exists(Path.Combine(_filePath, hexColorName + ".png")))
                    return true;
                // Convert hex color to System.Drawing.Color
                Color color = ColorTranslator.FromHtml(hexColor);
                int imageWidth = 1080;
                int imageHeight = 480;

                if (!Directory.Exists(_filePath))
                {
                    Directory.CreateDirectory(_filePath);
                }

                // The bitmap and graphics are disposed by their using blocks even when Save
                // throws.
                using (Bitmap bitmap = new Bitmap(imageWidth, imageHeight))
                {

                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(color);
                    }

                    // Save bitmap as PNG
                    string outputPath = Path.Combine(_filePath, hexColorName + ".png");
                    bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Posts the query and returns the raw response body, or null after setting errMsg. A
        /// non-success status is turned into an exception inside the try, so callers get null both
        /// for transport errors and for error status codes, with the status and body in errMsg. A
        /// successful status that carries GraphQL errors is still returned as text.
        /// </summary>
        private string SendGraphQLRequest(string query, string apiKey)
        {
            try
            {
                string endpoint = "https://api.monday.com/v2/";

                string jsonData = "{\"query\":\"" + query + "\"}";

                using (HttpClient client = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {

                    request.Content = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");
                    // The key is sent as the raw Authorization header value, with no scheme
                    // prefix.
                    request.Headers.Add("Authorization", apiKey);

                    // Blocks on the async call with .Result, so the page thread waits for the
                    // response.
                    HttpResponseMessage response = client.SendAsync(request).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsStringAsync().Result;
                    }
                    else
                    {
                        string responseBody = response.Content.ReadAsStringAsync().Result;
                        throw new Exception($"Request failed with status code {response.StatusCode}: {responseBody}");
                    }
                }
            }
            catch (Exception e)
            {
                errMsg = "Error: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Wraps a dictionary of column values. GetProperties returns that same dictionary, and
        /// setting a name twice overwrites the earlier value.
        /// </summary>
        private class Item
        {
            public void SetProperty<T>(string propertyName, T value)
            {
                dynamicProperties[propertyName] = value;
            }

            public Dictionary<string, object> GetProperties()
            {
                return dynamicProperties;
            }

            private Dictionary<string, object> dynamicProperties = new Dictionary<string, object>();

            public Item() { }
        }


    }

}
