/*
 * Serves a data-feed endpoint that reads a range of a Google Sheet with service-account
 * credentials. A request whose "query" parameter is "fields" gets the input schema. Any other
 * request has a JSON body holding credentials, a sheet URL, a sheet name, an optional range and a
 * header flag. GetFeeds checks the range, takes the spreadsheet id from the URL and signs a JWT to
 * get an OAuth access token. GetSheetData then fetches the values and ProcessSheetDataForFeed
 * turns the rows into items. The helpers report failure through the shared errMsg field. GetFeeds
 * must set isHeader before GetSheetData runs, because row processing reads it.
 */
using Newtonsoft.Json;
using PuppeteerSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Data;


namespace DallaFen
{
    public partial class GoogleSheet : System.Web.UI.Page
    {
        /// <summary>
        /// Reported to the client as the "refresh" value of the field schema.
        /// </summary>
        public static int MinRefresh = 900000;
        /// <summary>
        /// Used when CellRange is blank. Ten columns by 100 rows matches the ten-column cap in row
        /// processing and the 100-row cap in GetFeeds.
        /// </summary>
        private string defaultRange = "A1:J100";
        /// <summary>
        /// Shared error channel: ExtractSheetId, GetAccessToken, GetSheetData and
        /// ProcessSheetDataForFeed write it, and GetFeeds copies it into the response after a
        /// helper returns false or null.
        /// </summary>
        private string errMsg = string.Empty;
        private readonly string baseUrl = "https://sheets.googleapis.com/v4/spreadsheets/";
        /// <summary>
        /// Stays false unless the request carries a non-empty Header value; ProcessSheetDataForFeed
        /// reads it to decide whether the first row holds column names.
        /// </summary>
        private bool isHeader;

        /// <summary>
        /// Request.Params looks at the query string, form, cookies and server variables, so
        /// "query=fields" can arrive by any of them. Every other request is treated as a data
        /// request.
        /// </summary>
        public  void Page_Load(object sender, EventArgs e)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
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
        /// Describes the connector to the client: its title, its input fields, the refresh value
        /// and a success status.
        /// </summary>
        private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
            result.Add("title", "Google Sheet");
            result.Add("fields", GetInputFields());
            result.Add("refresh", MinRefresh);
            result.Add("status", "success");
            return result;
        }

        /// <summary>
        /// The same list serves as the published schema and as the rule set that
        /// ValidateJsonProperties checks the request body against. Four fields are required and two
        /// are optional.
        /// </summary>
        private List<Field> GetInputFields()
        {
            return new List<Field>
            {
                new Field { Id = "ServiceAccount", Title = "Service Account", Type = "text", Key = "", Optional = false, ReadOnly = true},
                new Field { Id = "PrivateKey", Title = "Private Key", Type = "password", Key = "", Optional = false, ReadOnly = true },
                new Field { Id = "FileUrl", Title = "File Url", Type = "text", Key = "", Optional = false, ReadOnly = true },
                new Field { Id = "SheetName", Title = "Sheet Name", Type = "text", Key = "", Optional = false, ReadOnly = true},
                new Field { Id = "CellRange", Title = "Cell Range", Type = "text", Key = "", Optional = true, ReadOnly = true},
                new Field { Id = "Header", Title = "Is Header", Type = "checkbox", Key = "", Optional = true, ReadOnly = true}
            };
        }

        /// <summary>
        /// Runs the checks in a fixed order: body validation, range syntax, row order, the 100-row
        /// cap, sheet id, access token and then the data fetch. Each failure adds a "message",
        /// except validation failure, which writes errMsg under "status".
        /// </summary>
        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            GoogleAuthenticateResponse authToken;

            try
            {
                using (StreamReader reader = new StreamReader(Request.InputStream))
                {
                    // The body is parsed as untyped JSON, so each argument is a JValue whose
                    // .Value holds the raw value; an absent property reads as null.
                    dynamic Arguments = JsonConvert.DeserializeObject(reader.ReadToEnd());
                    if (Arguments != null && Utils.ValidateJsonProperties(Arguments, GetInputFields(), out errMsg))
                    {
                        string cellRange;

                        // A missing, null, blank or whitespace-only CellRange falls back to defaultRange.
                        if (Arguments.CellRange != null && !String.IsNullOrEmpty(Arguments.CellRange.Value?.Trim())) cellRange = Arguments.CellRange.Value; else cellRange = defaultRange;

                        if (!string.IsNullOrEmpty(cellRange) && IsValidCellRange(cellRange))
                        {

                            // For a range that passed the syntax check this is {start row, end
                            // row}; for example "B5:C3" gives {5, 3} and is rejected below.
                            int[] rowBounds = GetMaxRange(cellRange);

                            if (rowBounds[0]<= rowBounds[1])
                            {
                                // Only the end row is capped, so "A90:J100" passes and "A1:J101"
                                // fails.
                                if (rowBounds[1]<=100)
                                {
                                    string serviceAccount = Arguments.ServiceAccount.Value;
                                    string privateKey = Arguments.PrivateKey.Value;
                                    string fileUrl = Arguments.FileUrl.Value;
                                    string sheetName = Arguments.SheetName.Value;

                                    // Convert.ToBoolean accepts "true" or "false" in any case; any
                                    // other text throws FormatException, which the outer catch
                                    // reports.
                                    if (Arguments.Header != null && !string.IsNullOrEmpty(Arguments.Header.Value)) isHeader = Convert.ToBoolean(Arguments.Header.Value);

                                    string sheetId = ExtractSheetId(fileUrl);
                                    if (sheetId!=null)
                                    {
                                        if (GetAccessToken(serviceAccount, privateKey, out authToken))
                                        {
                                            // Pipe characters in the token are percent-encoded
                                            // before it goes into the Authorization header.
                                            string accessToken = authToken.access_token.Replace("|", "%7C");
                                            // lastTime is the short representation the client got
                                            // from an earlier response; ProcessSheetDataForFeed
                                            // compares it to decide on "noChanges".
                                            string lastTime = Arguments.lastTime != null ? Arguments.lastTime.Value.ToString() : "";

                                            if (GetSheetData(accessToken, sheetId, cellRange, sheetName, lastTime, result))
                                            {
                                                return result;
                                            }
                                            else
                                            {
                                                result.Add("message", errMsg);
                                                return result;
                                            }
                                        }
                                        else
                                        {
                                            result.Add("message", errMsg);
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
                        // Validation failures put the error text under "status" rather than
                        // "message".
                        result.Add("status", errMsg);
                        return result;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including a bad Header value or a malformed body, ends up here;
                // the exception object itself is stored as "status" and its message goes into the
                // debug log.
                result.Add("logs", new Dictionary<string, object> { { "DEBUG", ex.Message } });
                result.Add("status", ex);
                return result;
            }

            // Reached when the access token request fails, because that branch adds its message
            // without returning.
            return result;
        }

        /// <summary>
        /// Returns true after handing the rows to ProcessSheetDataForFeed, which writes into
        /// result. On false, errMsg holds a message meant for the user.
        /// </summary>
        private bool GetSheetData(string accessToken, string sheetId, string cellRange, string sheetName, string lastTime, Dictionary<string, object> result)
        {
            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Authorization", "Bearer " + accessToken);
                // Only the sheet name is escaped; the range is already limited to letters, digits
                // and a colon. For example, sheet "My Sheet" with range "A1:J100" gives
                // ".../values/My%20Sheet!A1:J100".
                string requestUri = baseUrl + sheetId + "/values/" + Uri.EscapeDataString(sheetName) + "!" + cellRange;
               
                if (Utils.SendRequest(HttpMethod.Get, requestUri, out string response, out errMsg, null,"", headers))
                {
                    // The values API leaves out "values" when the range holds no data, so this
                    // reads null and the feed is reported as empty.
                    var rangesData = JObject.Parse(response)["values"]?.ToString();

                    if (!string.IsNullOrEmpty(rangesData))
                    {
                        // Each row is an array of cell strings. Rows can be shorter than the range
                        // when trailing cells are empty.
                        var sheetData = JsonConvert.DeserializeObject<List<string[]>>(rangesData);

                        ProcessSheetDataForFeed(sheetData, result,lastTime);
                        return true;
                    }
                    else
                    {
                        errMsg = "Data Feed is empty";
                        return false;
                    }
                }
                else
                {
                    // The status code is found by searching the error text, tested in the order
                    // 403, 400, 404; the first match picks the message.
                    if (errMsg.Contains("403"))
                    {
                        errMsg = "Access denied. Ensure the file permissions allow access.";
                    }
                    else if (errMsg.Contains("400"))
                    {
                        errMsg = "Invalid request. Check the sheet name.";
                    }
                    else if (errMsg.Contains("404"))
                    {
                        errMsg = "File not found. Verify the file URL and ID.";
                    }
                    else
                    {
                        errMsg = "An unexpected error occurred while accessing the Google Sheet.";
                    }
                    return false;
                }
            }
            catch(Exception ex)
            {
                // LimitErrMessageCount is applied to the exception text before it is stored in
                // errMsg.
                errMsg = Utils.LimitErrMessageCount(ex.Message);
                return false;
            }
        }

        

        /// <summary>
        /// Builds the column names ("model") and then one dictionary per non-empty row, keyed by
        /// those names. It writes either a "noChanges" result, the items with a new lastTime, or an
        /// empty-feed message into result. Exceptions are logged into result and copied to errMsg.
        /// </summary>
        private void ProcessSheetDataForFeed(List<string[]> data, Dictionary<string, object> result, string lastTime)
        {
            try { 
            string columnPrefix = "column";

            List<object> items = new List<object>();
            List<string> headers = new List<string>();

            int headerIndex = 0;
            // Only the first ten columns are used, counted from the widest returned row, since the
            // API leaves off trailing empty cells.
            int columnCount = Math.Min(10, data.Max(r => r?.Length ?? 0));

            // With a header row, its cells become the names, padded with "" up to columnCount. The
            // data then starts at row 1.
            if (isHeader)
            {
                for(int i=0;i<columnCount;i++)
                    headers.Add(i < data[0].Length ? data[0][i].ToString() : "");
                headerIndex = 1;
            }
            else
            {
                // Without a header row, columns are named "a", "b", "c" and so on, up to "j" at
                // the ten-column cap.
                char ch = 'a';
                for (int i=0; i<columnCount;i++)
                {
                    headers.Add(ch.ToString());
                    ch++;
                }
                    headerIndex = 0; 
            }
            var model = new List<string>();
            int columnNumberIndex = 1;
            // Empty names become "columnN", where N is the 1-based position. Each name gets its
            // first character lowercased, so headers "Price", "", "Qty" give "price", "column2",
            // "qty".
            foreach (var Header in headers)
            {
                string columnPropertyName = columnPrefix + columnNumberIndex;
                // A header is taken as a repeat when it matches an earlier name in any case. A
                // repeated header takes the positional name instead. For example, headers "Name,
                // name" give "name, column2".
                if (string.IsNullOrEmpty(model.Find(x => x.ToLower() == Header.ToLower())))
                    {
                    var modelProperty = (string.IsNullOrEmpty(Header) ? columnPropertyName : Header);
                    model.Add(modelProperty[0].ToString().ToLower()+  modelProperty.Substring(1));
                    }
                    else
                    {
                    model.Add(columnPropertyName[0].ToString().ToLower() + columnPropertyName.Substring(1));
                }
                    columnNumberIndex++;
            }

                // A row is skipped when it is null or when all of its first columnCount cells are
                // missing, empty or whitespace.
                for (int row = headerIndex; row < data.Count; row++)
                {
                    bool isEmpty = true;
                    if (data[row] != null && data[row].Length >= 1 )
                    {
                        for (int column = 0; column < columnCount; column++) 
                        {
                            if (column < data[row].Length && !string.IsNullOrWhiteSpace(data[row][column]))
                            {
                                isEmpty = false;
                                break;
                            }
                        }
                    }

                    if (!isEmpty)
                    {
                    
                        Item dynamicItem = new Item();
                        columnNumberIndex = 1;

                        // Every kept row gets exactly columnCount properties, in model order;
                        // cells past the row's end are written as "".
                        for (int column = 0; column < columnCount; column++)      
                        {
         
                            string columnName = columnPrefix + columnNumberIndex;
                            string columnPropertyName = (string.IsNullOrEmpty(model[column]) ? columnName : char.ToLower(model[column][0]).ToString() + model[column].Substring(1));
                            string propertyValue = row < data.Count && column < data[row].Length ? (string.IsNullOrEmpty(data[row][column]) ? "" : data[row][column]) : "";
                            DateTime parsedDate;
                            // A cell with a four-digit year that DateTime.TryParse accepts, under
                            // the server culture, is rewritten in Utils.feedDateFormat; numbers,
                            // times and version-like text stay as they are.
                            if (!double.TryParse(propertyValue, out _) && System.Text.RegularExpressions.Regex.IsMatch(propertyValue, @"\d{4}") && DateTime.TryParse(propertyValue, out parsedDate))
                            {
                                propertyValue = parsedDate.ToString(Utils.feedDateFormat);
                            }
                            dynamicItem.SetProperty(columnPropertyName, propertyValue);
                            columnNumberIndex++;
                        }
                        // Each row gets a fresh Item, so the stored dictionaries are never shared
                        // between rows.
                        items.Add(dynamicItem.GetProperties());
                    }
                }

                // Derived from the serialized items, so the same sheet contents give the same
                // value on the next call. This lets the client skip unchanged data.
                string newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));

                // An empty lastTime never counts as a match, so a first request always gets the
                // full items when any exist.
                if (!string.IsNullOrEmpty(lastTime) && lastTime == newLastTime)
                {
                    result.Add("noChanges", "true");
                    result.Add("status", "success");
                    if (Utils.isDebug) result.Add("logs", new Dictionary<string, object> { { "DEBUG", "No change in the feed" } });
                }
                else if (items.Count > 0)
                 {
                    result.Add("model", model);
                    result.Add("items", items);
                    result.Add("lastTime", newLastTime);
                    result.Add("status", "success");
                }
                else
                {
                    // A feed that is empty and changed gets only a message, with no "status"
                    // entry.
                    result.Add("message", "data feed is empty.");
                }
            }
            catch(Exception ex)
                {
                result.Add("logs", new Dictionary<string, object> { { "DEBUG", ex.Message } });
                errMsg = ex.Message;

            }
        }

        /// <summary>
        /// Takes the text between "/d/" and the next "/". For example,
        /// ".../spreadsheets/d/ABC123/edit" gives "ABC123". A URL that ends right after the id,
        /// with no following slash, yields null.
        /// </summary>
        private string ExtractSheetId(string url)
        {
            string startDelimiter = "/d/";
            string endDelimiter = "/";
            
            int startIndex = url.IndexOf(startDelimiter);
            if (startIndex != -1) startIndex += startDelimiter.Length;
            int endIndex = startIndex != -1 ? url.IndexOf(endDelimiter, startIndex) : -1;

            if (startIndex != -1 && endIndex != -1)
            {
                return url.Substring(startIndex, endIndex - startIndex);
            }
            else
            {
                errMsg = "Please enter a appropriate file url";
                return null;
            }

        }

        /// <summary>
        /// Target for the token endpoint's JSON reply; the property names match the response
        /// fields, and only access_token is read.
        /// </summary>
        public class GoogleAuthenticateResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string expires_in { get; set; }
        }

        // Method to retrieve Google API access token
        private bool GetAccessToken(string serviceAccount, string privateKey, out GoogleAuthenticateResponse authToken)
        {
            // Builds an RS256 JWT for a read-only Sheets scope that expires 3600 seconds after its
            // issue time. The token is header.payload.signature, each part Base64Url-encoded. It
            // is sent as a form-encoded jwt-bearer assertion, and the JSON reply is deserialized
            // into authToken.
            try {

                var headerJson = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}";
                var headerBytes = Encoding.UTF8.GetBytes(headerJson);
                var headerBase64 = Utils.Base64UrlEncode(headerBytes);

                var epoch = new DateTime(1970, 01, 01, 0, 0, 0, 0, DateTimeKind.Utc);
                // iat is whole seconds since the Unix epoch in UTC; exp below is iat + 3600.
                var iat = (long)Math.Floor((DateTime.UtcNow - epoch).TotalSeconds);
                var payloadJson = $@"{{""iss"":""{serviceAccount}"",""scope"":""https://www.googleapis.com/auth/spreadsheets.readonly"",""aud"":""https://www.googleapis.com/oauth2/v4/token"",""exp"":{iat + 3600},""iat"":{iat}}}";
                var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
                var payloadBase64 = Utils.Base64UrlEncode(payloadBytes);


                using (var rsa = CryptoUtils.DecodePrivateKey(privateKey)) // Use the converted RSA key
                {
                    var dataToSign = $"{headerBase64}.{payloadBase64}";
                    var dataToSignBytes = Encoding.UTF8.GetBytes(dataToSign);

                    // The signature covers the exact ASCII text "header.payload" and uses SHA-256,
                    // as RS256 requires.
                    var signatureBytes = rsa.SignData(dataToSignBytes, CryptoConfig.MapNameToOID("SHA256"));
                    var signatureBase64 = Utils.Base64UrlEncode(signatureBytes);

                    var jwt = $"{headerBase64}.{payloadBase64}.{signatureBase64}";

                    // Exchange JWT for access token
                    var tokenEndpoint = "https://www.googleapis.com/oauth2/v4/token";
                    // The JWT is escaped because it is a form value, although Base64Url text holds
                    // only URL-safe characters.
                    var tokenPostData = $"grant_type=urn:ietf:params:oauth:grant-type:jwt-bearer&assertion={Uri.EscapeDataString(jwt)}";
                    var tokenRequest = (HttpWebRequest)WebRequest.Create(tokenEndpoint);
                    tokenRequest.Method = "POST";
                    tokenRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                    using (var requestStream = tokenRequest.GetRequestStream())
                    {
                        var postDataBytes = Encoding.UTF8.GetBytes(tokenPostData);
                        requestStream.Write(postDataBytes, 0, postDataBytes.Length);
                    }
                    using (var tokenResponse = tokenRequest.GetResponse())
                    using (var tokenReader = new StreamReader(tokenResponse.GetResponseStream()))
                    {
                        var tokenResponseString = tokenReader.ReadToEnd();
                        authToken = JsonConvert.DeserializeObject<GoogleAuthenticateResponse>(tokenResponseString);
                    }

                    // On success errMsg is cleared, so a later check does not pick up an earlier
                    // message.
                    errMsg = string.Empty;
                    return true;
                }
            }
            catch(FormatException ex)
            {
                authToken = null;
                // A FormatException is taken to mean the private key text could not be read, and
                // the message says so.
                errMsg = "Please check private key format: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                authToken = null;
                // GetResponse throws on an HTTP error status. An error text containing "400" is
                // reported as a service account problem; any other text is passed on unchanged.
                errMsg = ex.Message.Contains("400") ? "Please check for correct service account." : ex.Message;
                return false;
            }
        }

        
         /// <summary>
         /// Returns the first and last runs of digits. Column letters hold no digits, so for a
         /// range that passed IsValidCellRange these are the start and end rows; "A1:J100" gives
         /// {1, 100}. Input with no digits gives an empty array.
         /// </summary>
         private int[] GetMaxRange(string input)
        {
            var regex = new Regex(@"\d+");
            var matches = regex.Matches(input);

            if (matches.Count > 0)
            {
                int firstNumber = int.Parse(matches[0].Value);
                int lastNumber = int.Parse(matches[matches.Count - 1].Value);

                return new int[] { firstNumber, lastNumber };
            }
            return new int[0];
        }

        private bool IsValidCellRange(string range)
        {
            // Needs one to three letters and a row number without a leading zero on each side of a
            // single colon, in any letter case. So "a1:j100" passes, while "A:C", "A0:B5" and
            // "Sheet1!A1:B2" fail.
            var regex = new Regex(@"^[A-Z]{1,3}[1-9][0-9]*:[A-Z]{1,3}[1-9][0-9]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return regex.IsMatch(range);
        }

        /// <summary>
        /// Holds one row's values by property name. Setting a name that already exists replaces the
        /// earlier value, and GetProperties returns the live dictionary, not a copy.
        /// </summary>
        private class Item
        {
            private Dictionary<string, object> dynamicProperties = new Dictionary<string, object>();

            public void SetProperty<T>(string propertyName, T value)
            {
                dynamicProperties[propertyName] = value;
            }

            public Dictionary<string, object> GetProperties()
            {
                return dynamicProperties;
            }
        }
    }
}
