/*
 * Serves a JSON feed of one Swiss station's departure or arrival board. A request with query
 * "fields" gets the title, the refresh value and the input fields. Any other request posts its
 * JSON body's station code and event type, as an XML stop-event request, to the timetable service.
 * Each stop event in the XML reply becomes an Item with local times, platform, line and a delay
 * mark. If the client's lastTime matches a value derived from the new items, only a noChanges flag
 * is sent; errMsg carries failure text from GetTrainSchedule to GetFeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DallaFen
{
  public class CFFSwissRailway : System.Web.UI.Page
  {
    /// <summary>
    /// Endpoint that GetTrainSchedule posts every stop-event request to.
    /// </summary>
    private readonly string apiUrl = "https://api.opentransportdata.swiss/ojp2020";
    /// <summary>
    /// Filled by the validator's out parameter or by GetTrainSchedule on failure, then read by
    /// GetFeeds into the "message" entry.
    /// </summary>
    private string errMsg = string.Empty;
    /// <summary>
    /// Inserted as text into NumberOfResults, so the service returns at most this many stop events.
    /// </summary>
    private readonly string limit = "50";
    /// <summary>
    /// Sent to the client as "refresh" in the fields reply only; nothing here schedules by it.
    /// </summary>
    public static int MinRefresh = 900000;

    protected void Page_Load(object sender, EventArgs e)
    {
      // feed
      var result = new Dictionary<string, object>();
      // Request.Params also covers form, cookie and server variables, so a "query" value from any
      // of them selects the fields reply, which never reads the body.
      if (Request.Params["query"] == "fields")
      {
        Utils.SendResponse(Response, GetQueryFields(result));
        return;
      }

      Utils.SendResponse(Response, GetFeeds(Request, result));
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated key, so the dictionary passed in must not already hold
    /// these keys.
    /// </summary>
    private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
    {
      result.Add("title", "Swiss Railway");
      result.Add("refresh", MinRefresh);
      result.Add("fields", GetInputFields());
      result.Add("status", "success");
      return result;
    }

    /// <summary>
    /// The same list describes the form to clients and validates the posted body, so an Id here
    /// must match the property read in GetFeeds.
    /// </summary>
    private List<Field> GetInputFields()
    {
      return new List<Field>
      {
        new Field{Id ="apiKey", Title="ApiKey", Type="password", Key="", Optional=false, ReadOnly=true},
        new Field{Id ="stationCode", Title="Station Code", Type="text", Key="", Optional=false, ReadOnly=true},
        new Field{Id ="departer_arrival", Title="Departer/Arrival", Type="text", Key="", Optional=false, ReadOnly=true}
      };
    }

    private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
    {
      try
      {
        // A body that is not a JSON object makes JObject.Parse throw, and the catch below turns
        // that into a message.
        using (StreamReader reader = new StreamReader(Request.InputStream))
        {
          dynamic json = JObject.Parse(reader.ReadToEnd());
          // On failed validation the reply holds only "message", with no "status".
          if (!(json != null && Utils.ValidateJsonProperties(json, GetInputFields(), out errMsg)))
          {
            result.Add("message", errMsg);
            return result;
          }

          string apiKey = json.apiKey.Value.ToString();
          string stationCode = json.stationCode.Value.ToString();
          string departer_arrival = json.departer_arrival.Value.ToString();
          // lastTime is optional; when it is absent, the empty string takes part in the comparison
          // below.
          string lastTime = json.lastTime != null ? json.lastTime.Value.ToString() : "";
          if (GetTrainSchedule(apiKey, stationCode, departer_arrival, out var items))
          {
            // check changes
            var newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
            // The value is derived from items in service order, before the sort below, so the same
            // events in another order give a different value.
            if (lastTime == newLastTime)
            {
              // A new dictionary is built so no items or model are sent; the log entry is added
              // only in debug mode.
              result = new Dictionary<string, object>
              {
                { "noChanges", "true" },
                { "status", "success" }
              };
              if (Utils.isDebug)
              {
                result.Add("logs", new Dictionary<string, object>
                {
                  { "DEBUG", "No change in feed" },
                });
              }
              return result;
            }
            result.Add("model", Utils.GetProperties<Item>());
            // Both keys are strings and sort as text, so a TimeTable of "09:05:00" comes before
            // "10:00:00" on the same Date.
            result.Add("items", items.OrderBy(x => x.Date).ThenBy(x => x.TimeTable));
            result.Add("lastTime", newLastTime);
            result.Add("status", "success");
            return result;
          }
          // Reached when GetTrainSchedule returns false, with errMsg already set by it.
          result.Add("message", errMsg);
          return result;
        }
      }
      catch (Exception ex)
      {
        // Anything added before the exception is discarded, and unlike the no-change reply the log
        // entry is added whatever Utils.isDebug says.
        result = new Dictionary<string, object>();
        result.Add("message", ex.Message);
        result.Add("logs", new Dictionary<string, object>
        {
          { "DEBUG", ex.Message },
        });
        return result;
      }
    }
    /// <summary>
    /// One board row; every value is kept as display text, and a missing source value gives an
    /// empty string.
    /// </summary>
    private class Item
    {
      public string Origin
      {
        get; set;
      }
      public string Destination
      {
        get; set;
      }
      public string Platform
      {
        get; set;
      }
      public string Date
      {
        get; set;
      }
      public string EstimateTimeTable
      {
        get; set;
      }
      public string TimeTable
      {
        get; set;
      }
      public string Mark
      {
        get; set;
      }
      public string Journey
      {
        get; set;
      }
      public string LineName
      {
        get; set;
      }
      public string Operator
      {
        get; set;
      }
    }
    /// <summary>
    /// Returns true with a possibly empty list once the service answers with a success status;
    /// returns false after setting errMsg otherwise. result is set first, so the out list is never
    /// null.
    /// </summary>
    private bool GetTrainSchedule(string apiKey, string stationCode, string departer_arrival, out List<Item> result)
    {
      result = new List<Item>();
      try
      {
        // Get the current timestamp
        var nowTimestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        // SecurityElement.Escape turns &, <, >, quotes and apostrophes in the client's values into
        // entities. The single timestamp also serves as DepArrTime, so the board starts from the
        // current moment.
        var requestBody = @"<?xml version=""1.0"" encoding=""utf-8""?>
                <siri:OJP xmlns=""http://www.vdv.de/ojp"" xmlns:siri=""http://www.siri.org.uk/siri"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xsi:schemaLocation=""http://www.vdv.de/ojp"" version=""1.0"">
                  <siri:OJPRequest>
                    <siri:ServiceRequest>
                      <siri:ServiceRequestContext>
                        <siri:Language>en</siri:Language>
                      </siri:ServiceRequestContext>
                      <siri:RequestTimestamp>" + nowTimestamp + @"</siri:RequestTimestamp>
                      <siri:RequestorRef>OJP_JS_SDK_v0.12.5</siri:RequestorRef>
                      <OJPStopEventRequest>
                        <siri:RequestTimestamp>" + nowTimestamp + @"</siri:RequestTimestamp>
                        <Location>
                          <PlaceRef>
                            <StopPlaceRef>" + System.Security.SecurityElement.Escape(stationCode) + @"</StopPlaceRef>
                            <LocationName>
                              <Text/>
                            </LocationName>
                          </PlaceRef>
                          <DepArrTime>" + nowTimestamp + @"</DepArrTime>
                        </Location>
                        <Params>
                          <NumberOfResults>" + limit + @"</NumberOfResults>
                          <StopEventType>" + System.Security.SecurityElement.Escape(departer_arrival) + @"</StopEventType>
                          <IncludeRealtimeData>true</IncludeRealtimeData>
                        </Params>
                        <siri:Extensions>
                          <ParamsExtension>
                            <PrivateModeFilter>
                              <Exclude>false</Exclude>
                            </PrivateModeFilter>
                          </ParamsExtension>
                        </siri:Extensions>
                      </OJPStopEventRequest>
                    </siri:ServiceRequest>
                  </siri:OJPRequest>
                </siri:OJP>";

        using (var client = new System.Net.Http.HttpClient())
        {
          // The key is sent verbatim as the header value, so any scheme prefix must be part of
          // what the client sends; a value the header parser rejects throws into the catch.
          client.DefaultRequestHeaders.Add("Authorization", apiKey);

          // Create a StringContent object with the request body, encoding, and media type
          var content = new System.Net.Http.StringContent(requestBody, Encoding.UTF8, "application/xml");

          // Result blocks until the reply arrives; a network failure surfaces as an
          // AggregateException, whose message becomes errMsg.
          var response = client.PostAsync(apiUrl, content).Result;

          if (response.IsSuccessStatusCode)
          {
            var responseText = response.Content.ReadAsStringAsync().Result;

            // Parse the XML response
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(responseText);

            // Convert the XML document to JObject
            var xmlJson = JsonConvert.SerializeXmlNode(xmlDocument, Newtonsoft.Json.Formatting.Indented);
            JObject xmlObject = JObject.Parse(xmlJson);


            // The converted JSON keeps the XML prefixes in its keys, so the path must spell them
            // as the reply does; a missing level yields null, and the loop then adds nothing.
            var stopEvents = xmlObject["siri:OJP"]?["siri:OJPResponse"]?["siri:ServiceDelivery"]?["ojp:OJPStopEventDelivery"]?["ojp:StopEventResult"];

            // A single stop event converts to an object, not an array.
            if (stopEvents is JObject) stopEvents = new JArray(stopEvents);
            // The service's times are UTC; the board shows Swiss local time.
            var swissTimeZone = TimeZoneInfo.GetSystemTimeZones().First(z => z.Id == "Europe/Zurich" || z.Id == "W. Europe Standard Time");

            // The zone lookup above throws if neither ID is installed, which ends in the catch
            // with false.
            foreach (var stopEvent in stopEvents ?? Enumerable.Empty<JToken>())
            {
              var item = new Item();
              // Walks the keys in turn; a missing key gives null, which passes through to an empty
              // string.
              string GetSafeString(JToken token, string[] keys)
              {
                return keys.Aggregate(token, (current, key) => current?[key])?.ToString() ?? string.Empty;
              }
              // The check is case-sensitive: "arrival" picks ServiceArrival, and any value lacking
              // "arr", such as "departure", picks ServiceDeparture.
              string serviceKey = departer_arrival.Contains("arr") ? "ServiceArrival" : "ServiceDeparture";
              // AdjustToUniversal turns a "Z" or offset time into UTC for the conversion below; a
              // failed parse leaves default(DateTime).
              DateTime.TryParse(GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:ThisCall", "ojp:CallAtStop", "ojp:" + serviceKey, "ojp:TimetabledTime" }), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var timetabledTime);
              DateTime.TryParse(GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:ThisCall", "ojp:CallAtStop", "ojp:" + serviceKey, "ojp:EstimatedTime" }), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var estimatedTime);
              timetabledTime = TimeZoneInfo.ConvertTimeFromUtc(timetabledTime, swissTimeZone);
              estimatedTime = TimeZoneInfo.ConvertTimeFromUtc(estimatedTime, swissTimeZone);

              // Taken after conversion, so 23:30Z in winter becomes 00:30 on the next Swiss date.
              item.Date = timetabledTime.Date.ToString(Utils.feedDateFormat);
              // The string keeps the "hh:mm:ss" shape, which is why sorting by date, then by it
              // as text, gives timetable order.
              item.TimeTable = timetabledTime.TimeOfDay.ToString();
              // TimeSpan.ToString gives "hh:mm:ss" and adds fractional seconds only when they are
              // non-zero.
              item.EstimateTimeTable = estimatedTime.TimeOfDay.ToString();
              item.Origin = GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:Service", "ojp:OriginText", "ojp:Text", "#text" });
              item.Destination = GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:Service", "ojp:DestinationText", "ojp:Text", "#text" });
              // Comes from PlannedQuay, the planned platform for this stop.
              item.Platform = GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:ThisCall", "ojp:CallAtStop", "ojp:PlannedQuay", "ojp:Text", "#text" });
              // As read, LineName holds the published journey number and Journey the published
              // line name.
              item.LineName = GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:Extension", "ojp:PublishedJourneyNumber", "ojp:Text", "#text" });
              item.Operator = GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:Extension", "ojp:OperatorName", "ojp:Text", "#text" });
              item.Journey = GetSafeString(stopEvent, new[] { "ojp:StopEvent", "ojp:Service", "ojp:PublishedLineName", "ojp:Text", "#text" });
              // Compares times of day in seconds: a 10:15:00 timetabled time estimated at 10:15:40
              // is 40 s, so "On Time"; estimated at 10:17:30 it is 150 s, so "Delay 00:02:30".
              item.Mark = estimatedTime.TimeOfDay.TotalSeconds - timetabledTime.TimeOfDay.TotalSeconds < 60 ? @"On Time" : $@"Delay {estimatedTime.TimeOfDay - timetabledTime.TimeOfDay}";
              result.Add(item);
            }
            // A station with no stop events gives an empty board.
            return true;
          }
          else
          {
            // The text is the request description (method, URI, headers), not the response body;
            // false follows below.
            errMsg = response.RequestMessage.ToString();
          }
        }
        return false;
      }
      catch (Exception ex)
      {
        // Any exception in building, sending or parsing ends here, leaving result as whatever was
        // added so far.
        errMsg = ex.Message;
        return false;
      }
    }
  }
}
