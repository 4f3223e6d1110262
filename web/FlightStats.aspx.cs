/*
 * Serves a flight-board connector endpoint. A request with query=fields gets a description of the
 * input form and the refresh value. Any other request must carry a JSON body with credentials, an
 * airport code and a direction. That body is checked against the same form, then a FIDS URL is
 * built and called. Each returned flight is flattened into an Item, and its airline logo is stored
 * locally. The response also carries a short representation of the item list, and the caller sends
 * it back as lastTime so an unchanged feed is answered with only a noChanges flag. The instance
 * field errMsg is shared by validation, the HTTP call, the service error check and the logo
 * downloads.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Profile;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace DallaFen
{
    public partial class FlightStats : System.Web.UI.Page
    {
        string errMsg = string.Empty;
        /// <summary>
        /// Reported to the caller as "refresh" in the fields response.
        /// </summary>
        public static int MinRefresh = 900000;
        readonly string itemLimit = "500";
        /// <summary>
        /// Prefix for rewritten logo URLs, joined to the logo file name with "/".
        /// </summary>
        readonly string _dataFeedPath = "BRILAREN_CONTENT/Connectors/FlightStats";
        /// <summary>
        /// Local folder for downloaded logos. The DataPath setting is concatenated directly, so it
        /// must end with a path separator for the folder name to be separate.
        /// </summary>
        readonly string _filePath = System.Web.Configuration.WebConfigurationManager.AppSettings["DataPath"] + "Connectors\\FlightStats";
        readonly string apiUrl = "https://api.flightstats.com/flex/fids/rest/v1/json/";
        /// <summary>
        /// Fields requested from the service. A field left out here comes back absent, and the
        /// mapping below then falls back to "" or "N/A".
        /// </summary>
        readonly string requestedFields = "lastUpdatedTime,lastUpdatedTimeUtc,airlineName,flightNumber,airlineCode,airlineLogoUrlPng,originCity,city,destinationCity,remarks,originAirportName,destinationAirportName,currentTime,weather,terminal,gate,baggage,originAirportCode,destinationAirportCode,scheduledDate,estimatedDate,currentDate,actualDate";
        readonly string sortFields = "currentTime";

        /// <summary>
        /// One flight row as sent to the client. Its property names become the JSON keys of "items"
        /// and are also what GetProperties reports as "model".
        /// </summary>
        private class Item
        {
            public string flightNumber { get; set; }
            public string airlineName { get; set; }
            public string originAirportCode { get; set; }
            public string destinationAirportCode { get; set; }
            /// <summary>
            /// Filled from the service's currentTime field.
            /// </summary>
            public string Arr_DeptTime { get; set; }
            public string scheduledDate { get; set; }
            public string estimatedDate { get; set; }
            public string originAirportName { get; set; }
            public string destinationAirportName { get; set; }
            public string originCity { get; set; }
            public string destinationCity { get; set; }
            public string remarks { get; set; }
            public string city { get; set; }
            public string weather { get; set; }
            public string airlineLogoUrlPng { get; set; }
            public string terminal { get; set; }
            public string gate { get; set; }
            public string baggage { get; set; }
            public string lastUpdatedTime { get; set; }
            public string currentDate { get; set; }
            public string actualDate { get; set; }
        }

        /// <summary>
        /// Both branches write their dictionary through Utils.SendResponse; only the exact value
        /// "fields" selects the form description.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            var result = new Dictionary<string, object>();
            if (Request.Params["query"] == "fields")
                Utils.SendResponse(Response, GetQueryFields(result));
            else
                Utils.SendResponse(Response, GetFeeds(Request, result));
        }
        private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
                 result.Add("title", "FlightStats");
                result.Add("refresh", MinRefresh);
                result.Add("fields", GetInputFields());
                result.Add("status", "success");
            return result;
        }

        /// <summary>
        /// Makes a file name from the airline name by replacing every invalid file-name character
        /// with '_' and adding ".png". For example, "A/B Air" becomes "A_B Air.png". Names that
        /// differ only in invalid characters map to the same file.
        /// </summary>
        private static string GetLogoFileName(string airlineName)
        {
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            return new string(airlineName.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray()) + ".png";
        }

        private List<Field> GetInputFields()
        {
            List<Field> fields = new List<Field>()
                    {
                        new Field() { Id="Appkey", Title="Appkey", Type="password", Key ="", Optional=false, ReadOnly=true },
                        new Field() { Id="AppId", Title="AppId", Type="text", Key="", Optional=false, ReadOnly=true },
                        new Field() { Id="AirportCode", Title="AirportCode", Type="text", Key="", Optional=false, ReadOnly=true },
                        new Field() { Id="TimeWindowEnd", Title="Time Window End (minutes) (optional)", Type="text", Key="", Optional=true, ReadOnly=true },
                        new Field() { Id="ArrivalsOrDepartures", Title="Arrivals/Departures", Type="text", Key="", Optional=false, ReadOnly=true }
                    };
            return fields;
        }
        /// <summary>
        /// Returns a dictionary containing either items, model, lastTime and status; a noChanges
        /// flag; or just a message. Any exception returns message and DEBUG log entries with no
        /// status key.
        /// </summary>
        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            try
            {
                List<Item> items = new List<Item>();
                using (var reader = new System.IO.StreamReader(Request.InputStream))
                {
                    // A body that is not valid JSON throws here and ends in the catch block.
                    dynamic body = JObject.Parse(reader.ReadToEnd());

                    if (!Utils.ValidateJsonProperties(body, GetInputFields(), out errMsg))
                    { result.Add("message", errMsg); return result; }

                    string Appkey = body["Appkey"].Value.ToString();
                    string AppId = body["AppId"].Value.ToString();
                    string AirportCode = body["AirportCode"].Value.ToString();
                    // Optional; a missing property gives "".
                    string TimeWindowEnd = (body["TimeWindowEnd"] == null ? "" : body["TimeWindowEnd"].Value.ToString());

                    if (!string.IsNullOrEmpty(TimeWindowEnd))
                    {
                        // A non-numeric value makes Convert.ToInt32 throw, which is caught below.
                        // For example, "1500" is rejected with a message, while "90" and negative
                        // values pass.
                        if (Convert.ToInt32(TimeWindowEnd) > 1440)
                        {
                            result.Add("message", "The TimeWindowEnd value (in minutes) cannot exceed 1440.");
                            return result;
                        }
                    }

                    // Any value containing "arr" in any case, such as "Arrivals", selects
                    // arrivals; every other value selects departures.
                    string ArrivalsOrDepartures = (body["ArrivalsOrDepartures"].Value.ToLower().ToString().Contains("arr") ? "arrivals" : "departures");

                    string lastTime = (body["lastTime"] == null ? "" : body["lastTime"].Value.ToString());


                    string url = "";
                    // An empty or zero TimeWindowEnd leaves the service's own time window.
                    if (string.IsNullOrEmpty(TimeWindowEnd) || Convert.ToInt32(TimeWindowEnd) == 0)
                    {
                        // Without timeWindowEnd, the URL always includes lateMinutes=15 and the
                        // sort field.
                        url = apiUrl + AirportCode + "/" + ArrivalsOrDepartures + "?appId=" + AppId + "&appKey=" + Appkey + "&requestedFields=" + requestedFields + "&lateMinutes=15&sortFields=" + sortFields;
                    }
                    else
                    {
                        // Same URL with timeWindowEnd added, e.g. "&timeWindowEnd=90".
                        url = apiUrl + AirportCode + "/" + ArrivalsOrDepartures + "?appId=" + AppId + "&appKey=" + Appkey + "&requestedFields=" + requestedFields + "&lateMinutes=15&sortFields=" + sortFields + "&timeWindowEnd=" + TimeWindowEnd;
                    }
                    

                    string response = "";

                     if (Utils.SendRequest(HttpMethod.Get, url, out response, out errMsg))
                     {
                         JObject jObj = JObject.Parse(response);

                         // The service reports a failure in an "error" object.
                         errMsg = (jObj["error"] != null ? jObj["error"]["errorMessage"].ToString() : "");

                         if(string.IsNullOrEmpty(errMsg))
                         {

                            // A response without fidsData throws here and is reported through the
                            // catch block.
                            List<JObject> feedObjs = jObj["fidsData"].ToObject<List<JObject>>();
                            Item item = null;
                            foreach (JObject feedObj in feedObjs)
                            {
                                item = new Item();
                                item.lastUpdatedTime = (feedObj["lastUpdatedTime"] == null ? "" : feedObj["lastUpdatedTime"].ToString());
                                item.airlineName = (feedObj["airlineName"] == null ? "" : feedObj["airlineName"].ToString());
                                // Built from airlineCode and flightNumber with a space between
                                // them, e.g. "AA" and "100" give "AA 100". Unlike the other
                                // fields, these two have no null guard, so a missing one throws.
                                item.flightNumber = feedObj["airlineCode"].ToString() + " " + feedObj["flightNumber"].ToString();
                                item.airlineLogoUrlPng = (feedObj["airlineLogoUrlPng"] == null ? "" : feedObj["airlineLogoUrlPng"].ToString());
                                item.originCity = (feedObj["originCity"] == null ? "" : feedObj["originCity"].ToString());
                                item.destinationCity = (feedObj["destinationCity"] == null ? "" : feedObj["destinationCity"].ToString());
                                item.remarks = (feedObj["remarks"] == null ? "" : feedObj["remarks"].ToString());
                                item.originAirportName = (feedObj["originAirportName"] == null ? "" : feedObj["originAirportName"].ToString());
                                item.destinationAirportName = (feedObj["destinationAirportName"] == null ? "" : feedObj["destinationAirportName"].ToString());
                                item.city = (feedObj["city"] == null ? "" : feedObj["city"].ToString());
                                item.originAirportCode = (feedObj["originAirportCode"] == null ? "" : feedObj["originAirportCode"].ToString());
                                item.destinationAirportCode = (feedObj["destinationAirportCode"] == null ? "" : feedObj["destinationAirportCode"].ToString());
                                item.Arr_DeptTime = (feedObj["currentTime"] == null ? "" : feedObj["currentTime"].ToString());
                                item.weather = (feedObj["weather"] == null ? "" : feedObj["weather"].ToString());
                                // Terminal and gate default to "N/A", while the other fields
                                // default to "".
                                item.terminal = (feedObj["terminal"] == null ? "N/A" : feedObj["terminal"].ToString());
                                item.gate = (feedObj["gate"] == null ? "N/A" : feedObj["gate"].ToString());
                                item.baggage = (feedObj["baggage"] == null ? "" : feedObj["baggage"].ToString());
                                item.currentDate = (feedObj["currentDate"] == null ? "" : feedObj["currentDate"].ToString());
                                // These dates are parsed with Convert.ToDateTime under the current
                                // culture and reformatted to Utils.feedDateFormat. One unparseable
                                // date throws and fails the whole feed.
                                item.scheduledDate = (feedObj["scheduledDate"] == null ? "" : Convert.ToDateTime(feedObj["scheduledDate"].ToString()).ToString(Utils.feedDateFormat));
                                item.estimatedDate = (feedObj["estimatedDate"] == null ? "" : Convert.ToDateTime(feedObj["estimatedDate"].ToString()).ToString(Utils.feedDateFormat));
                                item.actualDate = (feedObj["actualDate"] == null ? "" : Convert.ToDateTime(feedObj["actualDate"].ToString()).ToString(Utils.feedDateFormat));

                                // The logo URL is replaced by the local feed path only when the
                                // download succeeds; otherwise the service URL stays. A failed
                                // download writes errMsg without stopping the loop.
                                string logoFileName = GetLogoFileName(item.airlineName);
                                if (Utils.DownloadFile(item.airlineLogoUrlPng, logoFileName, _filePath, ref errMsg))
                                    item.airlineLogoUrlPng = _dataFeedPath + "/" + logoFileName;
                                items.Add(item);
                            }

                            // Computed after logos are rewritten, so the value reflects exactly
                            // what the client would receive.
                            string newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));

                            // If the client's lastTime matches, the items are left out and only a
                            // noChanges flag is returned.
                            if (lastTime == newLastTime)
                            {
                                // Replaces result outright instead of adding to it.
                                result = new Dictionary<string, object>() { { "noChanges", "true" }, { "status", "success" } };
                                if (Utils.isDebug)
                                    result.Add("logs", new Dictionary<string, object>() { { "DEBUG", "No change in feed" } });
                                return result;
                            }

                            // Field list of Item, so the client can lay out the rows.
                            result.Add("model", Utils.GetProperties<Item>());
                            result.Add("items", items);
                            result.Add("lastTime", newLastTime);
                            result.Add("status", "success");
                            return result;

                         }
                    }
                    // Reached after a failed request or a service error. errMsg holds that step's
                    // message.
                    result.Add("message", errMsg);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The catch result replaces anything already added, and both entries carry the
                // exception message.
                result = new Dictionary<string, object>() { { "message", ex.Message }, { "logs", new Dictionary<string, object>() { { "DEBUG", ex.Message } } } };
                return result;
            }
        }
    }
}
