/*
 * Serves a range of an Excel worksheet as a JSON feed, read through Microsoft Graph. A request
 * with query=fields gets back the field definitions. Any other request has its body parsed as JSON
 * and checked against those fields and the cell range rules. It then obtains an access token,
 * resolves the file id and reads the range, in that order, and turns the rows into keyed items.
 * The instance fields result, errMsg and isHeader are shared across methods, and errMsg carries
 * each failure's text back to GetFeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DallaFen;

namespace DallaFen
{
public partial class MSExcel : System.Web.UI.Page
{
    /// <summary>
    /// Sent back as the refresh value when the fields are queried, and not used elsewhere in this
    /// class.
    /// </summary>
    public static int MinRefresh = 900000;
    /// <summary>
    /// Holds the text of the latest failure, written directly or through Utils out parameters;
    /// GetFeeds copies it into message after a step returns false.
    /// </summary>
    string errMsg = "";
    bool isHeader = false;
    /// <summary>
    /// Used when the request's CellRange is blank; it passes both range checks in GetFeeds,
    /// covering rows 1 to 100.
    /// </summary>
    string defaultRange = "A1:J100";
    string baseUrl = "https://graph.microsoft.com/v1.0/";
    /// <summary>
    /// Every method adds its keys to this one dictionary, which Page_Load sends back;
    /// Dictionary.Add throws if the same key is added twice.
    /// </summary>
    Dictionary<string, object> result = new Dictionary<string, object>();
    protected void Page_Load(object sender, EventArgs e)
    {
        // Request.Params also covers the query string, so ?query=fields returns the definitions
        // without reading the body.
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
    /// Describes the input form the client shows: a fixed title, the refresh value and the input
    /// fields, with status success.
    /// </summary>
    private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
    {
        result.Add("title", "MS Excel");
        result.Add("refresh", MinRefresh);
        result.Add("fields", GetInputFields());
        result.Add("status", "success");
        return result;
    }

    /**
    This method returns the fields for the respective query.
    */
    private List<Field> GetInputFields()
    {
        // There are seven fields: the first five are required, while CellRange and Header are
        // optional. GetFeeds also passes this list to Utils.ValidateJsonProperties to check the
        // request body.
        return new List<Field>
        {
            new Field { Id = "Login", Title = "Login", Type = "text", Key = "", Optional = false, ReadOnly = true },
            new Field { Id = "Password", Title = "Password", Type = "password", Key = "", Optional =   false, ReadOnly = true},
            new Field { Id = "ClientId", Title = "Client Id", Type = "text", Key = "", Optional =   false, ReadOnly = true},
            new Field { Id = "FileUrl", Title = "File Url", Type = "text", Key = "", Optional =   false, ReadOnly = true},
            new Field { Id = "SheetName", Title = "Sheet Name", Type = "text", Key = "", Optional =   false, ReadOnly = true},
             new Field { Id = "CellRange", Title = "Cell Range", Type = "text", Key = "", Optional =   true, ReadOnly = true},
            new Field { Id = "Header", Title = "Is Header", Type = "checkbox", Key = "", Optional =   true, ReadOnly = true}
        };
    }

    /// <summary>
    /// This method fetches the feed for query which returns the feed items.
    /// </summary>
    /// <returns>Result.</returns>
    private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
    {

        // Each check either returns result with a message or moves on to the next step. Any
        // exception, such as a malformed JSON body or a Header that is not a boolean string, is
        // caught at the end and reported both as a DEBUG log and as the message.
        try
        {
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                dynamic obj = JObject.Parse(sr.ReadToEnd());
                if (obj != null && Utils.ValidateJsonProperties(obj, GetInputFields(), out errMsg))
                {
                    string cellRange = string.IsNullOrEmpty(obj.CellRange.Value.Trim()) ? defaultRange : obj.CellRange.Value;
                    if (!string.IsNullOrEmpty(cellRange) && IsValidCellRange(cellRange))
                    {
                        int[] maxRange = GetMaxRange(cellRange);
                        // The first number is the start row and the last is the end row, so B5:C3
                        // gives [5, 3] and is rejected.
                        if (maxRange[0] <= maxRange[1])
                        {
                            // End rows above 100 are refused, so A1:J100 spans the most rows
                            // allowed.
                            if (maxRange[1] <= 100)
                            {
                                string sheetName = obj.SheetName.Value;
                                // An empty Header keeps the field's default of false; otherwise
                                // Convert.ToBoolean accepts true or false in any letter case and
                                // throws on anything else.
                                isHeader = !string.IsNullOrEmpty(obj.Header.Value) ? Convert.ToBoolean(obj.Header.Value) : isHeader;
                                bool noChange = false;
                                string fileId = "";
                                string accessToken = "";

                                //make an url request and GET the content of excel
                                if (Utils.GetAccessToken(obj.ClientId.Value, obj.Login.Value, obj.Password.Value, out accessToken, out errMsg, "https://graph.microsoft.com/.default"))
                                {
                                    Dictionary<string, string> headers = new Dictionary<string, string>()
                                    {
                                        {"Authorization","Bearer " + accessToken}
                                    };

                                    if (GetWorksheetFileIdFromURL(obj.FileUrl.Value, headers, out fileId) && !string.IsNullOrEmpty(accessToken))
                                    {
                                        // lastTime is optional in the body; when it is absent an
                                        // empty string is passed, which always leads to a full
                                        // feed rather than noChanges.
                                        if (!GetDataFromFileUrl(accessToken, fileId, sheetName, result, headers, cellRange, obj.lastTime == null ? "" : obj.lastTime.Value, out noChange))
                                        {
                                            result.Add("message", errMsg);
                                            return result;
                                        }
                                        else
                                        {
                                            return result;
                                        }
                                    }
                                }
                                // Reached when the token or the file id could not be obtained;
                                // errMsg then holds the reason from that step.
                                result.Add("message", errMsg);
                                return result;
                            }
                            else
                            {
                                result.Add("message", "Please do not enter a row value higher than 100.");
                                return result;
                            }
                        }
                        else
                        {
                            result.Add("message", "Please enter the appropriate CellRange.");
                            return result;
                        }
                    }
                    else
                    {
                        result.Add("message", "Please enter the appropriate CellRange.");
                        return result;
                    }
                }
                else
                {
                    result.Add("message", errMsg);
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            result.Add("logs", new Dictionary<string, object> { { "DEBUG", ex.Message } });
            result.Add("message", ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Turns the File Url value into the item id used in Graph paths. A bare GUID is used as is. A
    /// link with a sourcedoc query parameter yields that parameter with its braces removed. Any
    /// other link is resolved through the Graph shares endpoint. Returns false with errMsg set when
    /// a step throws or the shares request fails.
    /// </summary>
    private bool GetWorksheetFileIdFromURL(string fileUrl, Dictionary<string, string> headers, out string fileId)
    {
        bool status = false;
        fileId = "";
        errMsg = "";
        try
        {
            if (Guid.TryParse(fileUrl, out _))
            {
                status = true;
                fileId = fileUrl;
            }
            else if (fileUrl.Contains("sourcedoc"))
            {
                // The link is URL-decoded first, so an encoded sourcedoc value with
                // percent-escaped braces becomes literal braces, which the Replace calls then
                // strip.
                var uri = new Uri(System.Web.HttpUtility.UrlDecode(fileUrl));
                var queryDictionary = System.Web.HttpUtility.ParseQueryString(uri.Query);
                fileId = queryDictionary["sourcedoc"].Replace("{", "").Replace("}", "");
                status = true;
            }
            else
            {
                string base64Url = Convert.ToBase64String(Encoding.UTF8.GetBytes(fileUrl));
                // This is the Graph sharing-link encoding: the URL's base64 with padding removed,
                // '/' turned into '_' and '+' into '-', all prefixed by u!.
                string encodedUrl = "u!" + base64Url.TrimEnd('=').Replace('/', '_').Replace('+', '-');
                string fileJson = "";
                if (Utils.SendRequest(HttpMethod.Get, baseUrl + "shares/" + encodedUrl + "/driveitem", out fileJson, out errMsg, null, "", headers, null, null))
                {
                    // The drive item's webUrl is expected to carry sourcedoc. Without it the query
                    // lookup returns null, and the Replace call throws into the catch, which sets
                    // errMsg.
                    var rootUrl = new Uri(System.Web.HttpUtility.UrlDecode(((dynamic)JObject.Parse(fileJson))["webUrl"].ToString()));
                    var queryDictionary = System.Web.HttpUtility.ParseQueryString(rootUrl.Query);
                    fileId = queryDictionary["sourcedoc"].Replace("{", "").Replace("}", "");
                    status = true;

                }
            }
        }
        catch (Exception e)
        {
            errMsg = e.Message;
        }
        return status;
    }

    /// <summary>
    /// Reads the range text and hands it to ProcessExcelDataForFeed. The out flag and the return
    /// value are both true only when non-empty range text was passed on. Only WebException is
    /// caught here; other exceptions reach the catch in GetFeeds.
    /// </summary>
    private bool GetDataFromFileUrl(string accessToken, string fileId, string sheetName, Dictionary<string, object> result, Dictionary<string, string> headers, string cellRange, string lastTime, out bool status)
    {
        status = false;
        try
        {
            string responseString = "";
            string rootUrl = "";
            string content = "";
            if (Utils.SendRequest(HttpMethod.Get, baseUrl + "me/drive/sharedWithMe", out responseString, out errMsg, null, "", headers, null, null))
            {
                // Items shared with the signed-in user are searched for the first one whose webUrl
                // contains the file id. A match lives on another site, so its SharePoint siteId
                // decides the drive path.
                var file = ((JArray)JObject.Parse(responseString)["value"]).Children<JObject>().FirstOrDefault(x => ((dynamic)x)["webUrl"].ToString().Contains(fileId));
                if (file != null)
                {
                    rootUrl = baseUrl + "sites/" + ((dynamic)file)["remoteItem"]["sharepointIds"]["siteId"].ToString() + "/drive/items/";
                }
                else
                {
                    Utils.SendRequest(HttpMethod.Get, baseUrl + "me/drive/", out responseString, out errMsg, null, "", headers, null, null);
                }
            }

            // With no matching shared item, the file is looked up in the user's own drive. For
            // sheet Sheet1 and range A1:C5 the path ends in
            // worksheets/Sheet1/range(address='A1:C5').
            string getWorkSheetDataUrl = string.IsNullOrEmpty(rootUrl) ? baseUrl + "me/drive/items/" + fileId + "/workbook/worksheets/" + sheetName + "/range(address='" + cellRange + "')" : rootUrl + fileId + "/workbook/worksheets/" + sheetName + "/range(address='" + cellRange + "')";

            if (Utils.SendRequest(HttpMethod.Get, getWorkSheetDataUrl, out responseString, out errMsg, null, "", headers, null, null))
            {
                // The range's text property holds the displayed cell values as a JSON array of
                // rows, which is deserialized into one string array per row.
                content = ((dynamic)JObject.Parse(responseString))["text"].ToString();
            }

            if (!string.IsNullOrEmpty(content))

            {
                ProcessExcelDataForFeed(JsonConvert.DeserializeObject<List<string[]>>(content), isHeader, result, lastTime);
                status = true;
                return status;
            }
            else
            {
                // Empty content means the range request failed or returned no text; both cases are
                // reported with this message.
                errMsg = "Workbook or worksheet not found";
            }
        }
        catch (System.Net.WebException e)
        {
            result.Add("logs", new Dictionary<string, object> { { "DEBUG", e.Message } });
            errMsg = e.Message;
        }

        return status;
    }
    /// <summary>
    /// This Method Converts the Excel Data as Required.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="isHeader"></param>
    /// <param name="result">Result.</param>
    private void ProcessExcelDataForFeed(List<string[]> data, bool isHeader, Dictionary<string, object> result, string lastTime)
    {
        // Turns the grid into feed items and adds model, items, lastTime and status to result.
        // When the data matches lastTime it adds noChanges instead. At most ten columns, taken
        // from the first row's width, are read from each row.
        try
        {
            string columnPrefix = "column";
            List<object> items = new List<object>();
            List<string> headers = new List<string>();

            int start = 0;

            // Get the maximum column count (assuming the first row has the highest column count)
            int maxColumnCount = data[0].Length > 10 ? 10 : data[0].Length;

            // Read data from each row and column
            if (isHeader)
            {
                // With a header row, the first row's cells become the names, and row 0 is skipped
                // when items are read.
                for (int j = 0; j < maxColumnCount; j++)
                {

                    headers.Add(data[0][j].ToString()); // Add the value to the current row
                }

                start = 1;
            }
            else
            {
                // Without a header row, columns are named by letter, so three columns give a, b
                // and c.
                char charValue = 'a';
                for (int j = 0; j < maxColumnCount; j++)
                {

                    headers.Add(charValue.ToString());
                    charValue++;
                }
                start = 0;
            }

            List<string> columns = new List<string>();
            int columnNumber = 1;
            foreach (var prop in headers)
            {

                string columnName = columnPrefix + columnNumber;
                // An empty or repeated header name, in any case, is replaced by "column" plus its
                // 1-based position. For example, headers "Name" and "name" give "name" and "column2".
                // Every stored name has its first letter lowercased.
                if (string.IsNullOrEmpty(columns.Find(x => x.ToLower() == prop.ToLower())))
                {
                    string name = string.IsNullOrEmpty(prop) ? columnName : prop;
                    columns.Add(char.ToLower(name[0]) + name.Substring(1));
                }
                else
                {
                    string name = columnName;
                    columns.Add(char.ToLower(name[0]) + name.Substring(1));
                }
                columnNumber++;
            }

            // Rows whose first maxColumnCount cells are all blank or whitespace produce no item.
            for (int i = start; i < data.Count; i++)
            {
                bool isEmptyRow = true;
                for (int j = 0; j < maxColumnCount; j++)
                {
                    if (!string.IsNullOrWhiteSpace(data[i][j]))
                    {
                        isEmptyRow = false;
                        break;
                    }
                }

                if (!isEmptyRow)
                {
                    Item item = new Item();
                     columnNumber = 1;
                    // Cell j is stored under the j-th name in columns, so headers Id, id and Age
                    // give the keys id, column2 and age.
                    for (int j = 0; j < maxColumnCount; j++)
                    {
                        string columnName = columnPrefix + columnNumber;
                        string key = string.IsNullOrEmpty(columns[j]) ? columnName : char.ToLower(columns[j][0]) + columns[j].Substring(1);
                        item.SetProperty(key, data[i][j]); // Add the value to the current row
                        columnNumber++;

                    }
                    items.Add(item.GetProperties());
                }

            }
            // The short representation of the serialized items acts as a change marker. The client
            // sends it back as lastTime, and an identical value means the rows are unchanged.
            string newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
            if (!string.IsNullOrEmpty(lastTime) && lastTime == newLastTime)
            {
                result.Add("noChanges", "true");
                result.Add("status", "success");
                if (Utils.isDebug)
                {
                    result.Add("logs", new Dictionary<string, object> { { "DEBUG", "No change in the feed" } });
                }
            }
            else
            {
                // When every row was blank, or only the header row was present, no items remain
                // and only a message is added, with no status.
                if (items.Count > 0)
                {
                    result.Add("model", columns);
                    result.Add("items", items);
                    result.Add("lastTime", newLastTime);
                    result.Add("status", "success");

                }
                else
                {
                    result.Add("message", "data feed is empty.");
                }
            }
        }
        catch (Exception e)
        {
            // A failure here, such as an empty grid making data[0] throw, is logged under DEBUG
            // and copied into errMsg.
            result.Add("logs", new Dictionary<string, object> { { "DEBUG", e.Message } });
            errMsg = e.Message;
        }
    }
    /// <summary>
    /// This Method gets the Max Range of the Excel.
    /// </summary>
    /// <param name="input"></param>
    /// <returns>int</returns>
    private int[] GetMaxRange(string input)
    {
        // Takes the first and last runs of digits in the range text, so C12:F40 gives [12, 40].
        // GetFeeds runs IsValidCellRange first, so the text always has two numbers there and the
        // empty array never reaches it.
        Regex regex = new Regex(@"\d+"); // Regular expression to match numeric values
        MatchCollection matches = regex.Matches(input);

        if (matches.Count > 0)
        {
            int minValue = int.Parse(matches[0].Value);
            int maxValue = int.Parse(matches[matches.Count - 1].Value);
            return new int[] { minValue, maxValue };
        }
        else
        {
            return new int[] { }; // No numeric values found
        }
    }
    /// <summary>
    /// This Method checks if the Cellrange format is Valid or not.
    /// </summary>
    /// <param name="range"></param>
    /// <returns>bool</returns>
    private bool IsValidCellRange(string range)
    {
        // Each side of the colon needs one to three column letters in either case, then a row
        // number without a leading zero. So a1:c20 passes, while A0:B5, A1 and A1:B2:C3 fail.
        string pattern = @"^[A-Z]{1,3}[1-9][0-9]*:[A-Z]{1,3}[1-9][0-9]*$";

        Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        return regex.IsMatch(range);
    }
    /// <summary>
    /// Holds one feed row as pairs of column name and cell value.
    /// </summary>
    class Item
    {
        private Dictionary<string, dynamic> dynamicProperties = new Dictionary<string, dynamic>();

        /// <summary>
        /// Setting the same name again replaces the earlier value.
        /// </summary>
        public void SetProperty<T>(string propertyName, T value)
        {
            dynamicProperties[propertyName] = value;
        }

        /// <summary>
        /// Returns the inner dictionary itself, and that dictionary is what gets added to items and
        /// serialized.
        /// </summary>
        public Dictionary<string, dynamic> GetProperties()
        {
            return dynamicProperties;
        }
    }
}
}
