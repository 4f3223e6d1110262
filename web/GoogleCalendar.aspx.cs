/*
 * Serves a calendar feed page with two modes: a request whose query parameter is "fields" gets the
 * page title, the three input fields and the refresh interval; any other request posts JSON with
 * URL, ServiceAccount and PrivateKey. For the posted request, GetFeeds validates the body against
 * the same field list, then GetGoogleCalendar calls GetAccessToken to sign a JWT with the private
 * key and trade it for an access token. It then reads the next seven days of events for the
 * calendar named by URL. The events are flattened into Item rows, and the reply marks whether they
 * differ from the lastTime value the client sent back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DallaFen
{
    public partial class GoogleCalendar : System.Web.UI.Page
    {
        /// <summary>
        /// Written as an out argument by GetFeeds, so it holds the latest validation or fetch error
        /// for this page instance.
        /// </summary>
        string errMsg = string.Empty;
        /// <summary>
        /// Sent to clients as the "refresh" value of the fields response.
        /// </summary>
        public static int MinRefresh = 900000; //minimum 15 minutes

        #region Page Methods

        public void Page_Load(object sender, EventArgs e)
        {
            Dictionary<String, object> result = new Dictionary<String, Object>();
            // The fields query needs no body or credentials, so it answers at once without calling
            // GetFeeds.
            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
                return;
            }
            else
                Utils.SendResponse(Response, GetFeeds(Request, result));
        }

        /// <summary>
        /// Fills the caller's dictionary in place and returns that same instance for
        /// Utils.SendResponse.
        /// </summary>
        private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
            result.Add("title", "Google Calendar");
            result.Add("fields", GetInputFields());
            result.Add("refresh", MinRefresh);
            result.Add("status", "success");
            return result;
        }

        #region Fields

        /// <summary>
        /// Each call builds a new list, and GetFeeds also passes it to
        /// Utils.ValidateJsonProperties, so an Id here must match the JSON property name that
        /// GetFeeds reads.
        /// </summary>
        private List<Field> GetInputFields()
        {
            return new List<Field>
            {
                new Field
                {
                    // Despite its title, this value is used as the calendar id placed in the
                    // events URL path.
                    Id = "URL",
                    Title = "URL",
                    Type = "text",
                    Key = "",
                    Optional = false,
                    ReadOnly = true
                },
                new Field
                {
                    Id = "ServiceAccount",
                    Title = "Service Account",
                    Type = "text",
                    Key = "",
                    Optional = false,
                    ReadOnly = true
                },
                new Field
                {
                    Id = "PrivateKey",
                    Title = "Private Key",
                    Type = "password",
                    Key = "",
                    Optional = false,
                    ReadOnly = true
                }
            };
        }
        #endregion
        #endregion

        #region Third party API & support methods

        private Dictionary<string, object> GetFeeds(HttpRequest Request, Dictionary<string, object> result)
        {
            try
            {
                string reqContent;
                // The whole request body is read as a single JSON object, and a body that is empty
                // or not JSON yields no usable json, so it goes to the error reply.
                using (StreamReader streamReader = new StreamReader(Request.InputStream))
                {
                    reqContent = streamReader.ReadToEnd();
                    dynamic json = JsonConvert.DeserializeObject(reqContent);
                    if (json != null && Utils.ValidateJsonProperties(json, GetInputFields(), out errMsg))
                    {
                        string response = "";
                        // Only a true return leaves response holding the raw events JSON; on
                        // false, errMsg is returned under "message".
                        if (GetGoogleCalendar(json.ServiceAccount.Value, json.PrivateKey.Value, json.URL.Value, out response, out errMsg))
                        {
                            dynamic googleCal = JsonConvert.DeserializeObject(response);
                            List<Item> items = new List<Item>();
                            // Each event becomes one Item, and a field the event lacks becomes an
                            // empty string, or null for Created and Updated.
                            foreach (var gCal in googleCal.items)
                            {
                                DateTime created = gCal.created == null ? null : Convert.ToDateTime(gCal.created.Value);
                                DateTime updated = gCal.updated == null ? null : Convert.ToDateTime(gCal.updated.Value);

                                // Emails are joined with a comma after each one, so two attendees
                                // give "a@x,b@y," with a trailing comma, and an event with none
                                // gives "".
                                String attendees = "";
                                if (gCal.attendees != null && gCal.attendees.Count > 0)
                                    foreach (var attendee in gCal.attendees)
                                        attendees += attendee.email + ",";
                                // In the Calendar API an all-day event has start.date and end.date
                                // rather than dateTime, so those are parsed as plain dates. Timed
                                // events are shifted to UTC first, and both kinds are formatted
                                // with Utils.feedDateTimeFormat.
                                var item = new Item
                                {
                                    Status = gCal.status == null ? "" : gCal.status.Value,
                                    Created = gCal.created == null ? null : created.ToString(Utils.feedDateTimeFormat),
                                    Updated = gCal.updated == null ? null : updated.ToString(Utils.feedDateTimeFormat),
                                    Title = gCal.summary == null ? "" : gCal.summary.Value,
                                    Organizer = gCal.organizer == null || gCal.organizer.email == null ? "" : gCal.organizer.email.Value,
                                    Start = gCal.start == null ? "" : gCal.start.dateTime == null ? Convert.ToDateTime(gCal.start.date.Value).ToString(Utils.feedDateTimeFormat) : gCal.start.dateTime.Value.ToUniversalTime().ToString(Utils.feedDateTimeFormat),
                                    End = gCal.end == null ? "" : gCal.end.dateTime == null ? Convert.ToDateTime(gCal.end.date.Value).ToString(Utils.feedDateTimeFormat) : gCal.end.dateTime.Value.ToUniversalTime().ToString(Utils.feedDateTimeFormat),
                                    Location = gCal.location == null ? "" : gCal.location.Value,
                                    Description = gCal.description == null ? "" : gCal.description.Value,
                                    Attendees = attendees
                                };
                                items.Add(item);
                            }
                            // With no events in the seven-day window the reply holds only a
                            // message and no "status" key.
                            if(items.Count <= 0)
                            {
                                result.Add("message", "No meeting exists");
                                return result;
                            }
                            // The short representation of the serialized list acts as a change
                            // marker that the client sends back as lastTime on its next request.
                            var newLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(items));
                            // A missing lastTime counts as a change, so a client's first request
                            // always receives the full model and items.
                            if (json.lastTime == null || newLastTime != json.lastTime.Value.ToString())
                            {
                                result.Add("model", Utils.GetProperties<Item>());
                                result.Add("items", items);
                                result.Add("lastTime", newLastTime);
                                result.Add("status", "success");
                                return result;
                            }
                            else
                            {
                                // When the marker matches, the items are left out and only this
                                // flag and the status are sent.
                                result.Add("noChanges", "true");
                                result.Add("status", "success");
                                if (Utils.isDebug)
                                    result.Add("logs", new Dictionary<String, Object> { { "DEBUG", "No change in feed" } });
                                return result;
                            }
                        }
                        result.Add("message", errMsg);
                        return result;
                    }
                    result.Add("status", errMsg);
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed JSON read or a missing property on the dynamic
                // objects, ends here with its message under "logs".
                result.Add("logs", new Dictionary<String, Object> { { "DEBUG", ex.Message } });
                result.Add("status", ex);
                return result;
            }
        }

        /// <summary>
        /// One flattened event row; Utils.GetProperties&lt;Item&gt;() describes these properties to
        /// the client as the "model".
        /// </summary>
        private class Item
        {
            public string Title { get; set; }
            public string Status { get; set; }
            public string Location { get; set; }
            public string Start { get; set; }
            public string End { get; set; }
            public string Organizer { get; set; }
            public string Attendees { get; set; }
            public string Description { get; set; }
            public string Created { get; set; }
            public string Updated { get; set; }
        }

        /// <summary>
        /// Property names match the token endpoint's JSON keys, so JsonConvert maps them without
        /// attributes.
        /// </summary>
        public class GoogleAuthenticateResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string expires_in { get; set; }
        }

        /// <summary>
        /// Builds and signs a service-account JWT with RS256, then posts it to the OAuth token
        /// endpoint to get an access token.
        /// </summary>
        private bool GetAccessToken(string serviceAccount, string privateKey, out GoogleAuthenticateResponse authToken, out string errorMsg)
        {
            try
            {
                string jwtHeader = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}",
               jwtSignatureInput = Utils.Base64UrlEncode(Encoding.UTF8.GetBytes(jwtHeader));
                DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Seconds since the Unix epoch, rounded down; 1,700,000,000.7 seconds gives iat
                // 1,700,000,000.
                long iat = (long)Math.Floor((DateTime.UtcNow - unixEpoch).TotalSeconds);
                // The assertion is valid for one hour, so that example gives exp 1,700,003,600.
                long exp = iat + 3600;
                string payload = "{\"iss\":\"" + serviceAccount + "\",\"scope\":\"https://www.googleapis.com/auth/calendar.readonly\",\"aud\":\"https://www.googleapis.com/oauth2/v4/token\",\"exp\":" + exp + ",\"iat\":" + iat + "}";

                // Each part is in base64url, as a JWT has it.
                // The signing input is header and payload joined by '.', and the signature is
                // computed over exactly these bytes, so the string must not change after this
                // point.
                jwtSignatureInput += "." + Utils.Base64UrlEncode(Encoding.UTF8.GetBytes(payload));

                // CryptoUtils.DecodePrivateKey turns the supplied key text into an RSA provider,
                // and a FormatException it raises is reported as a key format problem.
                using (RSACryptoServiceProvider rsaPrivate = CryptoUtils.DecodePrivateKey(privateKey))
                {

                    // The signature is an RSA SHA-256 signature over the UTF-8 bytes of the
                    // signing input, base64url-encoded like the other two JWT parts.
                    String signedToken = Utils.Base64UrlEncode(
                        rsaPrivate.SignData(
                            Encoding.UTF8.GetBytes(jwtSignatureInput),
                            CryptoConfig.MapNameToOID("SHA256")
                        )
                    );

                    String jwt = jwtSignatureInput + "." + signedToken;

                    string auth_url = "https://www.googleapis.com/oauth2/v4/token";

                    // The JWT is percent-escaped because it is sent as a form field of the
                    // jwt-bearer grant.
                    string post_data = "grant_type=urn:ietf:params:oauth:grant-type:jwt-bearer&assertion=" + Uri.EscapeDataString(jwt);

                    System.Net.HttpWebRequest authReq = (HttpWebRequest)WebRequest.Create(auth_url);

                    authReq.Method = "POST";
                    authReq.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                    string authRes = "";

                    if (Utils.SendRequest(HttpMethod.Get, auth_url, out authRes, out errorMsg, "application/x-www-form-urlencoded;charset=UTF-8", "application/json", null, null, null))
                    {
                        authToken = JsonConvert.DeserializeObject<GoogleAuthenticateResponse>(authRes);
                    }
                    // The form body is written to authReq, and the token comes from this request's
                    // response.
                    using (Stream stream = authReq.GetRequestStream())
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(post_data);
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    // A non-success HTTP status from the token endpoint throws and is reported
                    // through the general catch.
                    using (WebResponse res = authReq.GetResponse())
                    {
                        using (StreamReader rdr = new StreamReader(res.GetResponseStream()))
                        {
                            string responseFromServer = rdr.ReadToEnd();
                            authToken = JsonConvert.DeserializeObject<GoogleAuthenticateResponse>(responseFromServer);
                        }
                    }
                }
                // Reached only when no exception occurred, and the out parameters must be set on
                // every path.
                errorMsg = string.Empty;
                return true;
            }
            catch (FormatException ex)
            {
                authToken = null;
                errorMsg = "Please check private key format: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                authToken = null;
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gets a token, then requests the calendar's events from now to seven days ahead and
        /// returns the raw JSON through googleEvents.
        /// </summary>
        private bool GetGoogleCalendar(string serviceAccount, string privateKey, string query, out string googleEvents, out string errorMsg)
        {
            googleEvents = string.Empty;
            try
            {
                GoogleAuthenticateResponse authToken;
                if (GetAccessToken(serviceAccount, privateKey, out authToken, out errorMsg))
                {
                    // A null token or an access token containing "Unauthorized" skips the fetch
                    // and ends in a false return.
                    if (authToken != null && !authToken.access_token.Contains("Unauthorized"))
                    {
                        // The calendar id is escaped so that characters such as '@' or '/' stay
                        // inside one path segment.
                        string queryURL = "https://www.googleapis.com/calendar/v3/calendars/" + Uri.EscapeDataString(query ?? "") + "/events?access_token=" + authToken.access_token.Replace("|", "%7C");
                        DateTime date = DateTime.UtcNow;
                        // Milliseconds are dropped, so a time of 10:15:30.482 becomes 10:15:30
                        // before it is written as timeMin.
                        DateTime strippeddate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
                        string startdateTimemin = System.Xml.XmlConvert.ToString(strippeddate, System.Xml.XmlDateTimeSerializationMode.Utc);
                        string enddateTimemax = System.Xml.XmlConvert.ToString(strippeddate.AddDays(7), System.Xml.XmlDateTimeSerializationMode.Utc);
                        // singleEvents expands recurring events into their instances, which
                        // orderBy=startTime requires.
                        queryURL += "&singleEvents=True" + "&orderBy=startTime" + "&timeMin=" + Uri.EscapeDataString(startdateTimemin) + "&timeMax=" + Uri.EscapeDataString(enddateTimemax);

                        if (Utils.SendRequest(HttpMethod.Get, queryURL, out googleEvents, out errorMsg, null, "application/json", null, null, null))
                        {
                            return true;
                        }
                    }
                }
                // Returned when the token step or the events request fails, and errorMsg then
                // holds whatever that step set.
                return false;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

#endregion

    }
}
