/*
 * Serves flight-board data for one airport from the FlightStats FIDS service. A request with
 * query=fields gets back a description of the four required inputs and a refresh value. Any other
 * request must carry a JSON body with those inputs; GetFeeds then fetches arrivals or departures,
 * flattens each flight into an Item, stores airline logos locally and returns the list with a hash
 * of it. A caller that sends that hash back as lastTime gets a short "noChanges" reply when the
 * list is unchanged. Failures come back as a "message" entry, and caught exceptions also carry
 * debug logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DallaFen
{
    public class FlightStatsHandler : Page, IRequiresSessionState
    {
        /// <summary>
        /// Holds the most recent error text; validation, the HTTP call, the service's error object
        /// and each logo download can overwrite it, and it is only returned when no success result
        /// was built.
        /// </summary>
        private string errMsg = string.Empty;
        private readonly string itemLimit = "500";

        /// <summary>
        /// Relative path put in the response in place of a remote logo URL once the logo has been
        /// saved under _filePath.
        /// </summary>
        private readonly string _dataFeedPath = @"BRILAREN_CONTENT/Connectors/FlightStats";
        /// <summary>
        /// The DataPath setting is joined with no separator added, so it needs a trailing backslash
        /// for this folder to sit inside it.
        /// </summary>
        private readonly string _filePath = System.Web.Configuration.WebConfigurationManager.AppSettings["DataPath"] + @"Connectors\FlightStats";
        /// <summary>
        /// Returned as "refresh" in the fields description; it is public, static and writable, so a
        /// change affects every later request.
        /// </summary>
        public static int MinRefresh = 900000;
        private readonly string apiUrl = @"https://api.flightstats.com/flex/fids/rest/v1/json/";
        /// <summary>
        /// Sent as given in the requestedFields parameter; every key GetFeeds reads from a flight
        /// appears here, so a new Item property needs its source key added too.
        /// </summary>
        private readonly string requestedFields = "lastUpdatedTime,lastUpdatedTimeUtc,airlineName,flightNumber,airlineCode,airlineLogoUrlPng," +
            "originCity,city,destinationCity,remarks,originAirportName,destinationAirportName,currentTime,weather,terminal,gate,baggage,originAirportCode,destinationAirportCode,scheduledDate,estimatedDate,currentDate,actualDate";
        private readonly string sortFields = "scheduledDate,currentTime";

        /// <summary>
        /// Flat shape returned to the caller; the list of these is also serialized for the change
        /// hash, so adding or renaming a property changes every hash.
        /// </summary>
        private class Item
        {
            public string flightNumber { get; set; }
            public string airlineName { get; set; }
            public string originAirportCode { get; set; }
            public string destinationAirportCode { get; set; }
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
        /// Anything other than query=fields, including a missing parameter, is treated as a feed
        /// request.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            var result = new Dictionary<string, object>();
            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
                return;
            }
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
        /// The same list describes the form and is passed to Utils.ValidateJsonProperties, so the
        /// description and the request check stay in step.
        /// </summary>
        private List<Field> GetInputFields()
        {
            var fields = new List<Field>{
            new Field { Id = "Appkey", Title = "Appkey", Type = "password", Key = "", Optional = false, ReadOnly = true },
            new Field { Id = "AppId", Title = "AppId", Type = "text", Key = "", Optional = false, ReadOnly = true },
            new Field { Id = "AirportCode", Title = "AirportCode", Type = "text", Key = "", Optional = false, ReadOnly = true },
            new Field { Id = "ArrivalsOrDepartures", Title = "Arrivals/Departures", Type = "text", Key = "", Optional = false, ReadOnly = true }};
            return fields;
        }
        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            try
            {
                var items = new List<Item>();
                using (System.IO.StreamReader sr = new System.IO.StreamReader(Request.InputStream))
                {
                    // JObject.Parse throws on an empty or non-object body, and the catch block
                    // turns that into a message.
                    dynamic body = JObject.Parse(sr.ReadToEnd());
                    if (body != null && Utils.ValidateJsonProperties(body, GetInputFields(), out errMsg))
                    {
                        string Appkey = body.Appkey.Value.ToString();
                        string AppId = body.AppId.Value.ToString();
                        string AirportCode = body.AirportCode.Value.ToString();
                        // Any value containing "arr" in any case selects arrivals, so "Arrivals"
                        // and "ARR" give "arrivals"; every other value, including a typo, gives
                        // "departures".
                        string ArrivalsOrDepartures = body.ArrivalsOrDepartures.Value.ToLower().ToString().Contains("arr") ? "arrivals" : "departures";
                        // Optional hash from the caller's previous response; without it the
                        // comparison below falls back to an empty string.
                        string lastTime = body.lastTime != null ? body.lastTime.Value.ToString() : "";
                        // For airport ABC and arrivals this yields apiUrl +
                        // "ABC/arrivals?appId=…&appKey=…" plus the field list, a fixed
                        // lateMinutes=15 and the sort order.
                        var url = apiUrl + AirportCode + "/" + ArrivalsOrDepartures + "?appId=" + AppId + "&appKey=" + Appkey + "&requestedFields=" + requestedFields +
                                "&lateMinutes=15&sortFields=" + sortFields;
                        string responseData;
                        // When the call fails, errMsg is set and control falls through to the
                        // message return below.
                        if (Utils.SendRequest(System.Net.Http.HttpMethod.Get, url, out responseData, out errMsg))
                        {
                            var rsJson = JObject.Parse(responseData);
                            // The service reports a failure in an "error" object.
                            errMsg = rsJson["error"] != null ? (rsJson["error"]["errorMessage"]).ToString() : "";
                            if (string.IsNullOrEmpty(errMsg))
                            {
                                // A response with no fidsData makes this line throw, which ends in
                                // the catch block.
                                foreach (JObject item in rsJson["fidsData"].ToObject<List<JObject>>())
                                {
                                    // Absent keys become "" except terminal and gate, which become
                                    // "N/A"; airlineCode "XY" and flightNumber "123" give "XY
                                    // 123", and those two keys have no null check. Dates are
                                    // parsed with Convert.ToDateTime and rewritten in
                                    // Utils.feedDateFormat.
                                    Item flight = new Item
                                    {
                                        lastUpdatedTime = item["lastUpdatedTime"] == null ? "" : item["lastUpdatedTime"].ToString(),
                                        airlineName = item["airlineName"] == null ? "" : item["airlineName"].ToString(),
                                        flightNumber = item["airlineCode"].ToString() + " " + item["flightNumber"].ToString(),
                                        airlineLogoUrlPng = item["airlineLogoUrlPng"] == null ? "" : item["airlineLogoUrlPng"].ToString(),
                                        originCity = item["originCity"] == null ? "" : item["originCity"].ToString(),
                                        destinationCity = item["destinationCity"] == null ? "" : item["destinationCity"].ToString(),
                                        remarks = item["remarks"] == null ? "" : item["remarks"].ToString(),
                                        originAirportName = item["originAirportName"] == null ? "" : item["originAirportName"].ToString(),
                                        destinationAirportName = item["destinationAirportName"] == null ? "" : item["destinationAirportName"].ToString(),
                                        city = item["city"] == null ? "" : item["city"].ToString(),
                                        originAirportCode = item["originAirportCode"] == null ? "" : item["originAirportCode"].ToString(),
                                        destinationAirportCode = item["destinationAirportCode"] == null ? "" : item["destinationAirportCode"].ToString(),
                                        Arr_DeptTime = item["currentTime"] == null ? "" : item["currentTime"].ToString(),
                                        weather = item["weather"] == null ? "" : item["weather"].ToString(),
                                        terminal = item["terminal"] == null ? "N/A" : item["terminal"].ToString(),
                                        gate = item["gate"] == null ? "N/A" : item["gate"].ToString(),
                                        baggage = item["baggage"] == null ? "" : item["baggage"].ToString(),
                                        currentDate = item["currentDate"] == null ? "" : item["currentDate"].ToString(),
                                        scheduledDate = item["scheduledDate"] == null ? "" : Convert.ToDateTime(item["scheduledDate"].ToString()).ToString(Utils.feedDateFormat),
                                        estimatedDate = item["estimatedDate"] == null ? "" : Convert.ToDateTime(item["estimatedDate"].ToString()).ToString(Utils.feedDateFormat),
                                        actualDate = item["actualDate"] == null ? "" : Convert.ToDateTime(item["actualDate"].ToString()).ToString(Utils.feedDateFormat)
                                    };

                                    // The file is named after the airline, so flights of one
                                    // airline share a logo file; when the download fails the
                                    // remote URL is kept.
                                    if (Utils.DownloadFile(flight.airlineLogoUrlPng, flight.airlineName + ".png", _filePath, ref errMsg))
                                        flight.airlineLogoUrlPng = _dataFeedPath + "/" + flight.airlineName + ".png";

                                    items.Add(flight);
                                }

                                // Hashing the list after the logo rewrite means item order and
                                // every field value, including the chosen logo path, decide
                                // whether a change is seen.
                                var shaHash = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
                                // A match means the caller already holds this exact list, so no
                                // items are sent.
                                if (lastTime == shaHash)
                                {
                                    // A new dictionary replaces result, so only these keys and
                                    // optional logs are returned.
                                    result = new Dictionary<string, object> { { "noChanges", "true" }, { "status", "success" } };
                                    if (Utils.isDebug)
                                        result.Add("logs", new Dictionary<string, object> { { "DEBUG", "No change in feed" } });
                                    return result;
                                }
                                else
                                {
                                    // The model entry describes Item's properties so the caller
                                    // can read the items that follow.
                                    result.Add("model", Utils.GetProperties<Item>());
                                    result.Add("items", items);
                                    result.Add("lastTime", shaHash);
                                    result.Add("status", "success");
                                    return result;
                                }
                            }
                        }
                    }
                    // Reached after failed validation, a failed request or a service error; this
                    // reply has no status key.
                    result.Add("message", errMsg);
                    return result;
                }
            }
            catch (Exception e)
            {
                // The exception text is returned both as the message and under DEBUG logs, whether
                // or not Utils.isDebug is set.
                result = new Dictionary<string, object> { { "message", e.Message }, { "logs", new Dictionary<string, object> { { "DEBUG", e.Message } } } };
                return result;
            }
        }
    }
}
