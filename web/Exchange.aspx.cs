/*
 * Serves a calendar feed from Microsoft Graph. A request with query=fields gets the description of
 * the input form; any other request posts JSON credentials, which are checked against that same
 * form. GetFeeds obtains a Graph access token, then GetExchangeData builds a time window: today in
 * the chosen time zone, or today and tomorrow in UTC when no zone is set. It pages through the
 * matching calendar events and turns them into Item records, expanding recurring series masters
 * locally by matching their patterns against the window's weekdays and days of month and today's
 * week of month from GetWeekOfMonthAsString. The reply carries a short change token, so a client
 * that sends back its lastTime gets a noChanges reply when nothing differs.
 */
using System;
using System.Net.Http;
using System.Web;
using System.IO;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Web.UI;
using System.Globalization;

namespace DallaFen
{
    public partial class Exchange : System.Web.UI.Page
    {
        /// <summary>
        /// Sent unchanged as the refresh value in the query=fields reply; nothing else here reads
        /// it.
        /// </summary>
        public static int MinRefresh = 900000;
        /// <summary>
        /// Fallback time zone name used by GetExchangeData when the request carries no TimeZone.
        /// Being static, it is shared by every request; while it stays empty, such requests take
        /// the UTC two-day branch.
        /// </summary>
        public static string TimeZoneId = "";

        /// <summary>
        /// Entry point for each request. The query parameter chooses between describing the form
        /// and producing the feed, and both paths end by handing a dictionary to
        /// Utils.SendResponse.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Cleared so no earlier message leaks into this response; errMsg is the out target of
            // the Utils calls made later.
            errMsg = "";
            var result = new Dictionary<string, object>();

            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
                return;
            }
            // Any request other than query=fields, including one with no query parameter, is
            // treated as a feed request whose body must be JSON.
            Utils.SendResponse(Response, GetFeeds(Request, result));
        }

        /// <summary>
        /// Receives error text from the Utils validation, token and request calls. It is copied
        /// into result as message when one of them fails.
        /// </summary>
        private string errMsg = string.Empty;
        /// <summary>
        /// Page size passed as $top in the Graph query. Every page is still read, so it bounds each
        /// response rather than the total.
        /// </summary>
        private string eventsLimit = "20";

        public Exchange()
        {
        }

        /// <summary>
        /// Fills the caller's dictionary with the title, the refresh value, the five input fields
        /// and a success status.
        /// </summary>
        private Dictionary<string, Object> GetQueryFields(Dictionary<string, Object> result)
        {
            result.Add("title", "Exchange");
            result.Add("refresh", MinRefresh);
            result.Add("fields", GetInputFields());
            result.Add("status", "success");
            return result;
        }

        /// <summary>
        /// The list serves two purposes: it is sent to describe the form, and it is the schema
        /// ValidateJsonProperties checks the posted JSON against. Adding or renaming a field here
        /// changes both.
        /// </summary>
        private List<Field> GetInputFields()
        {
            var inputFields = new List<Field>()
            {
                new Field {
                    // ClientId, Login and Password are marked required; Resource and TimeZone are
                    // optional and leave Key unset.
                    Id = "ClientId", Title = "ClientId", Type = "text", Key = "" , Optional = false, ReadOnly = true
                },
                new Field {
                    Id = "Login", Title = "Login", Type = "text", Key = "", Optional = false, ReadOnly = true
                },
                new Field {
                    Id = "Password", Title = "Password", Type = "password", Key = "", Optional = false, ReadOnly = true
                },
                new Field {
                    Id = "Resource", Title = "Resource (Optional)", Type = "text", Optional = true, ReadOnly = true
                },
                new Field {
                    Id = "TimeZone", Title = "TimeZone (Optional)", Type = "text", Optional = true, ReadOnly = true
                }
            };

            return inputFields;
        }

        /// <summary>
        /// Turns the posted body into credentials, a token and the feed. Every failure ends in a
        /// dictionary with a message rather than an exception, and the dictionary passed in is
        /// replaced once GetExchangeData runs.
        /// </summary>
        private Dictionary<string, Object> GetFeeds(HttpRequest Request, Dictionary<string, Object> result)
        {
            try
            {
                using (StreamReader inputStream = new StreamReader(Request.InputStream))
                {
                    var requestJson = inputStream.ReadToEnd();
                    // A body that is not a JSON object makes JObject.Parse throw, which lands in
                    // the catch at the end of this method.
                    dynamic jsonObj = JObject.Parse(requestJson);

                    string accessToken = string.Empty;
                    // Validation fills errMsg when the posted properties fail the check against
                    // the form fields, and that text becomes the reply.
                    if (jsonObj != null && Utils.ValidateJsonProperties(jsonObj, GetInputFields(), out errMsg))
                    {
                        // Missing optional values become empty strings. TimeZone is trimmed and
                        // lower-cased before GetExchangeData maps it through Utils.GetTimeZoneId.
                        string Resource = jsonObj.Resource == null ? string.Empty : jsonObj.Resource.Value;
                        string TimeZone = jsonObj.TimeZone == null ? string.Empty : jsonObj.TimeZone.Value.Trim().ToLower();

                        // Requests a token for the Graph .default scope from the client id, login
                        // and password; on failure errMsg holds the reason.
                        if (Utils.GetAccessToken(jsonObj.ClientId.Value, jsonObj.Login.Value, jsonObj.Password.Value, out accessToken, out errMsg, "https://graph.microsoft.com/.default"))
                        {
                            // lastTime is the change token the client received on its previous
                            // call. It is optional and empty on the first call.
                            string lastTime = jsonObj.lastTime == null ? "" : jsonObj.lastTime.Value.ToString();
                            // The boolean result is not checked. GetExchangeData puts either items
                            // or a message into result in every case, and that dictionary is
                            // returned as is.
                            GetExchangeData(accessToken, Resource, lastTime, TimeZone, out result);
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
                        return result;
                    }
                }
            }
            catch (Exception exc)
            {
                // A fresh dictionary drops anything added before the failure. message holds the
                // exception object itself, and logs holds its text.
                result = new Dictionary<string, Object>();
                result.Add("message", exc);
                result.Add("logs", new Dictionary<string, Object>() { { "DEBUG", exc.Message } });
            }
            return result;
        }

        /// <summary>
        /// Builds the time window, fetches matching events page by page, expands recurring series
        /// into Item records and fills result. It returns false with a message on failure or when
        /// nothing matches, and true with items or a noChanges flag otherwise.
        /// </summary>
        private bool GetExchangeData(string accessToken, string Resource, string lastTime, string inputTimeZone, out Dictionary<string, Object> result)
        {
            result = new Dictionary<string, object>();
            TimeZoneInfo tzi = null;
            string uri = "";
            string StartTime = "";
            string EndTime = "";

            var curTime = DateTime.UtcNow;
            var WeekDays = new List<string>();
            var MonthDays = new List<string>();
            var extraHeaders = new Dictionary<string, string>();

            try
            {
               var baseUri = "https://graph.microsoft.com/v1.0/";
                var meetingsList = new List<Item>();
                // The window depends on the time zone: a TimeZone in the request wins, then the
                // static TimeZoneId, and with neither the window is UTC today plus tomorrow.
                if (!string.IsNullOrEmpty(inputTimeZone))
                {
                    var timeZone = Utils.GetTimeZoneId(inputTimeZone);
                    if (string.IsNullOrEmpty(timeZone))
                    {
                        result.Add("message", "Please pass valid timezone Id");
                        return false;
                    }

                    // The id returned by Utils.GetTimeZoneId must be known to the system;
                    // otherwise FindSystemTimeZoneById throws and the catch at the end of this
                    // method reports it.
                    tzi = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                    var localTime = TimeZoneInfo.ConvertTimeFromUtc(curTime, tzi);
                    // The Z is literal text; the value is local wall time, which Graph reads in
                    // the zone named in the Prefer header. Example: UTC 12:00 in a zone two hours
                    // ahead gives a StartTime of 14:00 on the local date and an EndTime of
                    // 23:59:59 on that date, so the window is the rest of today.
                    StartTime = localTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
                    EndTime = localTime.ToString("yyyy-MM-ddT23:59:59.fffffffZ");
                    // Weekday and day-of-month are those of the local date, as in StartTime.
                    WeekDays.Add(localTime.DayOfWeek.ToString().ToLower());
                    MonthDays.Add(localTime.Day.ToString().ToLower());
                    // The Prefer header makes Graph report event times in the same zone, so the
                    // returned times and the window compare on one clock.
                    extraHeaders = new Dictionary<string, string> {
                    { "Prefer", "outlook.timezone=\"" + timeZone + "\"" },
                    { "Authorization", "Bearer " + accessToken }
                };
                }
                else if (!string.IsNullOrEmpty(TimeZoneId))
                {
                    // Same steps as the request time-zone branch, driven by the static TimeZoneId
                    // instead.
                    var timeZone = Utils.GetTimeZoneId(TimeZoneId);
                    if (string.IsNullOrEmpty(timeZone))
                    {
                        result.Add("message", "Please pass valid timezone Id");
                        return false;
                    }

                    tzi = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                    var localTime = TimeZoneInfo.ConvertTimeFromUtc(curTime, tzi);
                    StartTime = localTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
                    EndTime = localTime.ToString("yyyy-MM-ddT23:59:59.fffffffZ");
                    WeekDays.Add(localTime.DayOfWeek.ToString().ToLower());
                    MonthDays.Add(localTime.Day.ToString().ToLower());
                    extraHeaders = new Dictionary<string, string> {
                  { "Prefer", "outlook.timezone=\"" + timeZone + "\"" },
                  { "Authorization", "Bearer " + accessToken }
                };
                }
                else if (string.IsNullOrEmpty(inputTimeZone) && string.IsNullOrEmpty(TimeZoneId)) // while doing preview, without passing any parameters
                {
                    // Without a zone, the window covers the whole UTC day and the next one.
                    // WeekDays and MonthDays each get two entries, which the recurrence matching
                    // uses to produce today's and tomorrow's items. Example: Monday the 31st gives
                    // WeekDays [monday, tuesday] and MonthDays [31, 1].
                    StartTime = curTime.ToString("yyyy-MM-ddT00:00:00.fffffffZ");
                    EndTime = curTime.AddDays(1).ToString("yyyy-MM-ddT23:59:59.fffffffZ");
                    WeekDays.Add(curTime.DayOfWeek.ToString().ToLower());
                    WeekDays.Add(curTime.AddDays(1).DayOfWeek.ToString().ToLower());
                    MonthDays.Add(curTime.Day.ToString().ToLower());
                    MonthDays.Add(curTime.AddDays(1).Day.ToString().ToLower());
                    // No Prefer header is sent here, so Graph returns times in UTC, matching the
                    // UTC window.
                    extraHeaders = new Dictionary<string, string> { { "Authorization", "Bearer " + accessToken } };
                }
                // Characters 11 to 18 of StartTime are its HH:mm:ss part. The day's lower bound is
                // therefore the current local time with a zone, and 00:00:00 without one. The
                // parsed date part is ignored, because only TimeOfDay is compared later.
                DateTime defaultStartDateTime = DateTime.ParseExact(StartTime.Substring(11, 8), "HH:mm:ss", null);
                DateTime defaultEndDateTime = DateTime.ParseExact("23:59:59", "HH:mm:ss", null);
                // The window's date: the local date with a time zone, else the UTC date.
                var today = DateTime.ParseExact(StartTime.Substring(0, 10), "yyyy-MM-dd", null);
                // Week-of-month word for today, compared with the index of relativeMonthly and
                // relativeYearly patterns.
                string index = GetWeekOfMonthAsString(today, System.Globalization.CultureInfo.CurrentCulture.Calendar);


                // Four alternatives: the event starts in the window, ends in the window, or spans
                // the whole window. The fourth, type eq 'seriesMaster', is needed because a series
                // master carries its first occurrence's dates; without it, recurring meetings
                // would never be returned for the local expansion below. $top sets a page to
                // eventsLimit events; the further pages are read below.
                uri = "?$filter=(start/dateTime ge '" + StartTime + "' and start/dateTime le '" + EndTime + "') or (end/dateTime ge '" + StartTime + "' and end/dateTime le '" + EndTime + " ') or (start/dateTime le '" + StartTime + "' and end/dateTime ge '" + EndTime + "') or (type eq 'seriesMaster')" + "&$top=" + eventsLimit;

                string httpResponse = string.Empty;
                // An empty Resource reads the signed-in user's own calendar; otherwise Resource is
                // placed in the path as the user whose calendar is read.
                string eventUri = string.IsNullOrEmpty(Resource) ? string.Format(baseUri + "me/calendar/events" + uri) : string.Format(baseUri + "users/" + Resource + "/calendar/events" + uri);
                if (Utils.SendRequest(HttpMethod.Get, eventUri, out httpResponse, out errMsg, null, "", extraHeaders, null, null))
                {
                    var page = JObject.Parse(httpResponse);
                    // Holds the first page's events; later pages are appended to it.
                    JArray meetingDetails = JArray.Parse((page["value"]).ToString());
                    // Graph gives the address of the next page in @odata.nextLink.
                    for (; page["@odata.nextLink"] != null; meetingDetails.Merge(page["value"]))
                    {
                        // The for loop's update step merges each newly fetched page after the body
                        // runs, so the last page is merged before the condition sees it has no
                        // nextLink. A failure on any page abandons the whole feed.
                        if (!Utils.SendRequest(HttpMethod.Get, page["@odata.nextLink"].ToString(), out httpResponse, out errMsg, null, "", extraHeaders, null, null))
                        {
                            result.Add("message", errMsg);
                            return false;
                        }
                        page = JObject.Parse(httpResponse);
                    }

                    // Graph returning no events at all is reported as a failure, not as an empty
                    // feed.
                    if (!meetingDetails.Any())
                    {
                        result.Add("message", "No meeting exists");
                        return false;
                    }
                    else
                    {
                        foreach (var eachMeeting in meetingDetails)
                        {
                            // Defaults for the expansion loop: one item, dated today. The weekly
                            // branch changes both values, and the daily branch may raise count.
                            int count = 1; int firstDay = 0;

                            bool isAllDay = Convert.ToBoolean(eachMeeting["isAllDay"]);
                            // Only the time of day is kept from start and end. Convert.ToDateTime
                            // of the time string puts it on the current date, so later code uses
                            // just TimeOfDay and the hh:mm tt text.
                            var itemStartTime = Convert.ToDateTime(eachMeeting["start"]["dateTime"]).ToString("HH:mm:ss");
                            var showStartTime = Convert.ToDateTime(itemStartTime);
                            var itemEndTime = Convert.ToDateTime(eachMeeting["end"]["dateTime"]).ToString("HH:mm:ss");
                            var showEndTime = Convert.ToDateTime(itemEndTime);

                            // A non-empty recurrence marks the event as a series and sends it
                            // through local expansion. Events without one are emitted further down
                            // with their own dates.
                            if (!string.IsNullOrEmpty((eachMeeting["recurrence"])?.ToString()))
                            {
                                var pattern = eachMeeting["recurrence"]["pattern"]["type"].ToString();
                                DateTime.TryParse(eachMeeting["recurrence"]["range"]["startDate"].ToString(), out DateTime startDateTime);
                                // A range end date that parses to DateTime.MinValue is treated
                                // like a missing one, as a series without end.
                                var hasEndDate = DateTime.TryParse(eachMeeting["recurrence"]["range"]["endDate"].ToString(), out DateTime endDateTime);
                                // Only series masters are expanded; an event of any other type
                                // that carries recurrence data produces no item.
                                bool isValidMeeting = eachMeeting["type"].ToString().Contains("seriesMaster");
                                // Today must lie inside the series range. Example: a range
                                // starting on the 10th is skipped on the 9th and accepted from the
                                // 10th on.
                                bool extractDates = isValidMeeting && (today >= startDateTime && (!hasEndDate || today <= endDateTime || endDateTime == DateTime.MinValue));
                                // The three time tests mirror the Graph filter on time of day: the
                                // start lies in the window, the end lies in it, or the event runs
                                // across the window's start. All-day events pass all three.
                                // Example with a zone at local 14:30: a 09:00 to 10:00 series
                                // fails all three and is dropped, while 13:00 to 15:00 passes the
                                // third. Without a zone the bound is 00:00:00, so the first test
                                // passes for any time.
                                bool isStartTimeFallUnderGivenDayDuration = isAllDay || (showStartTime.TimeOfDay >= defaultStartDateTime.TimeOfDay && showStartTime.TimeOfDay <= defaultEndDateTime.TimeOfDay);
                                bool isEndTimeFallUnderGivenDayDuration = isAllDay || (showEndTime.TimeOfDay >= defaultStartDateTime.TimeOfDay && showEndTime.TimeOfDay <= defaultEndDateTime.TimeOfDay);
                                bool isMeetingActiveFallUnderGivenDayDuration = isAllDay || ((showStartTime.TimeOfDay <= defaultStartDateTime.TimeOfDay && showEndTime.TimeOfDay >= defaultStartDateTime.TimeOfDay));

                                if (isValidMeeting && extractDates && (isStartTimeFallUnderGivenDayDuration || isEndTimeFallUnderGivenDayDuration || isMeetingActiveFallUnderGivenDayDuration))
                                {
                                    bool checkOptions = false;
                                    if (pattern == "daily")
                                    {
                                        // A daily series yields two items (today and tomorrow)
                                        // only when no time zone is set, matching the two-day
                                        // window. Otherwise it yields a single item for today.
                                        count = tzi == null ? 2 : count;
                                        checkOptions = true;
                                    }
                                    else if (pattern == "weekly")
                                    {
                                        // Graph's interval counts weeks between occurrences; an
                                        // interval of 1 or less takes the plain weekday match.
                                        Int16 interval = Convert.ToInt16(eachMeeting["recurrence"]["pattern"]["interval"].ToString());
                                        var eventOccuredOnDays = eachMeeting.SelectToken("recurrence.pattern.daysOfWeek")?.ToObject<string[]>(); // eg: ['monday', 'friday', 'sunday']

                                        // If the Weekly recurrence interval configured for 3, then the next occurrence of the event will evaluate after 3 weeks.
                                        if (interval > 1)
                                        {
                                            var startDateOfTheEvent = DateTime.Parse(eachMeeting["recurrence"]["range"]["startDate"].ToString());
                                            var startDateOccurrenceDiff = today - startDateOfTheEvent; // e.g today(15 may) - starting occurence of event(eg, 1 may) = difference (which is 15 days)
                                            // Whole weeks since the series start must be a
                                            // multiple of interval. Example: start 1 May, today 15
                                            // May, interval 3 gives 15/7 = 2 and 2 % 3 = 2, so it
                                            // is skipped. Today 22 May gives 21/7 = 3 and 3 % 3 =
                                            // 0, so it matches.
                                            if (((startDateOccurrenceDiff.Days / 7) % interval == 0)) // if the difference between today(15th may) to actual starting day of occurrence(1 may) is not equal to floor value([day diff]15 / 7 = 2) mod interval(of 3) != 0 it will not check rest of it 
                                            {
                                                // copy intersection of arrays list(eventOccuredOnDays and WeekDays) to new list
                                                count = eventOccuredOnDays.Intersect(WeekDays).ToList().Count;
                                                checkOptions = true;
                                            }
                                        }
                                        else // else if event start from today. eg, today is tuesday and meeting occurs from tues to fri(every week week) then the interval check is off.
                                        {
                                            // count is the number of series weekdays found in
                                            // WeekDays: 0 or 1 with a zone, up to 2 without one.
                                            // Example: with no zone, today tuesday and a series on
                                            // wednesday give count 1 and firstDay 1, so one item
                                            // dated tomorrow. A series on tuesday and wednesday
                                            // gives count 2 from firstDay 0.
                                            count = eventOccuredOnDays.Intersect(WeekDays).ToList().Count;
                                            checkOptions = true;
                                        }
                                        // Without a time zone WeekDays holds today and tomorrow;
                                        // a series on tomorrow's weekday alone starts tomorrow.
                                        firstDay = eventOccuredOnDays.Contains(WeekDays[0]) ? 0 : 1;
                                    }
                                    else if (pattern == "relativeMonthly")
                                    {
                                        //https://docs.microsoft.com/en-us/graph/api/resources/patternedrecurrence?view=graph-rest-1.0#relativemonthlyrecurrence
                                        var eventOccuredOnDays = eachMeeting.SelectToken("recurrence.pattern.daysOfWeek")?.ToObject<string[]>(); // eg: ['monday', 'friday', 'sunday']
                                        // Matches when one of the series weekdays is in WeekDays
                                        // and the pattern index equals today's week-of-month word.
                                        // count and firstDay keep their defaults, so at most one
                                        // item, dated today, is added.
                                        if (eventOccuredOnDays.Intersect(WeekDays).ToList().Count > 0 && eachMeeting["recurrence"]["pattern"]["index"].ToString().Equals(index, StringComparison.OrdinalIgnoreCase))
                                        {
                                            checkOptions = true;
                                        }
                                    }
                                    else if (pattern == "absoluteMonthly")
                                    {
                                        //Event where monthly we have meeting at every 16th day or like that
                                        //https://docs.microsoft.com/en-us/graph/api/resources/patternedrecurrence?view=graph-rest-1.0#absolutemonthlyrecurrence
                                        //if dayOfMonth is 16
                                        var interval = Convert.ToInt16(eachMeeting["recurrence"]["pattern"]["interval"].ToString());
                                        // dayOfMonth is compared as text with the day numbers in
                                        // MonthDays. Without a zone, either today's or tomorrow's
                                        // day number can match.
                                        if (MonthDays.Contains(eachMeeting["recurrence"]["pattern"]["dayOfMonth"].ToString()))
                                        {
                                            if (interval > 1)
                                            {
                                                var startDateOfTheEvent = DateTime.Parse(eachMeeting["recurrence"]["range"]["startDate"].ToString());
                                                // The whole months from the series start month to
                                                // today's month must be a multiple of interval.
                                                // Example: start in November, today in February of
                                                // the next year, interval 3: 1 × 12 + (2 − 11) = 3,
                                                // and 3 % 3 = 0, so it matches.
                                                if ((((today.Year - startDateOfTheEvent.Year) * 12 + (today.Month - startDateOfTheEvent.Month)) % interval == 0))
                                                {
                                                    checkOptions = true;
                                                }
                                            }
                                            else
                                            {
                                                checkOptions = true;
                                            }
                                        }
                                    }
                                    else if (pattern == "absoluteYearly")
                                    {
                                        var month = eachMeeting["recurrence"]["pattern"]["month"].ToString(); //eg: 5
                                        // month is compared as text with today's month number, so
                                        // 5 matches May. The day check uses MonthDays, as in
                                        // absoluteMonthly.
                                        if (month == today.Month.ToString() && MonthDays.Contains(eachMeeting["recurrence"]["pattern"]["dayOfMonth"].ToString()))
                                        {
                                            checkOptions = true;
                                        }
                                    }
                                    else if (pattern == "relativeYearly")
                                    {
                                        var month = eachMeeting["recurrence"]["pattern"]["month"].ToString(); //eg: 5
                                        if (month == today.Month.ToString())
                                        {
                                            var eventOccuredOnDays = eachMeeting.SelectToken("recurrence.pattern.daysOfWeek")?.ToObject<string[]>(); // eg: ['monday', 'friday', 'sunday']
                                            // The month, a weekday in WeekDays and the
                                            // week-of-month word must all agree, as for
                                            // relativeMonthly.
                                            if (eventOccuredOnDays.Intersect(WeekDays).ToList().Count > 0 && eachMeeting["recurrence"]["pattern"]["index"].ToString().Equals(index, StringComparison.OrdinalIgnoreCase))
                                            {
                                                checkOptions = true;
                                            }
                                        }
                                    }

                                    if (checkOptions)
                                    {
                                        // An end time of day at or before the start means the
                                        // occurrence ends the next day. Example: 22:00 to 01:00
                                        // ends tomorrow; an all-day event, 00:00 to 00:00, also
                                        // gets tomorrow as its end.
                                        var itemCalculatedStartDateTime = (showEndTime.TimeOfDay <= showStartTime.TimeOfDay) ? today.AddDays(1) : today;

                                        // Each pass i shifts Start and End by i days from firstDay.
                                        // With count 2 the second copy represents tomorrow's
                                        // occurrence; with count 0 the loop adds nothing.
                                        for (int i = firstDay; i < firstDay + count; i++)
                                        {
                                            // Start and End are built from dates at midnight
                                            // shifted by i; the event's times are carried
                                            // separately in StartHours and EndHours. Organizer
                                            // falls back to the address when the name is empty.
                                            var item = new Item
                                            {
                                                Subject = eachMeeting["subject"]?.ToString(),
                                                Body = eachMeeting["body"]["content"]?.ToString(),
                                                TextBody = eachMeeting["bodyPreview"]?.ToString(),
                                                End = itemCalculatedStartDateTime.AddDays(i).ToString(Utils.feedDateFormat), // if startTime and before endtime then take it as tommorow i will used for how many times(for weekly - iteration of # meetings attended)
                                                Start = today.AddDays(i).ToString(Utils.feedDateFormat),
                                                StartHours = showStartTime.ToString("hh:mm tt"),
                                                EndHours = showEndTime.ToString("hh:mm tt"),
                                                Location = eachMeeting["location"]["displayName"]?.ToString(),
                                                Organizer = string.IsNullOrEmpty(eachMeeting["organizer"]["emailAddress"]["name"]?.ToString()) ? eachMeeting["organizer"]["emailAddress"]["address"]?.ToString() : eachMeeting["organizer"]["emailAddress"]["name"]?.ToString()
                                            };

                                            // Each attendee becomes name and address joined by a
                                            // space, followed by a comma and a space; the trailing
                                            // separator is cut afterwards.
                                            foreach (var attendee in eachMeeting["attendees"])
                                            {
                                                item.Attendees += attendee["emailAddress"]["name"]?.ToString() + " " + attendee["emailAddress"]["address"]?.ToString() + ", ";
                                            }

                                            if (!string.IsNullOrEmpty(item.Attendees))
                                            {
                                                // TrimEnd removes every trailing comma and space, so
                                                // a final attendee with an empty address also loses
                                                // the space before it.
                                                item.Attendees = item.Attendees.TrimEnd(',', ' ');
                                            }

                                            // add meeting item details to meetingsList
                                            meetingsList.Add(item);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A single event keeps its own start and end from Graph, in the
                                // Prefer zone or in UTC. It is not checked against the time-of-day
                                // tests; the Graph filter alone decides whether it appears.
                                var item = new Item
                                {
                                    Subject = eachMeeting["subject"]?.ToString(),
                                    Body = eachMeeting["body"]["content"]?.ToString(),
                                    TextBody = eachMeeting["bodyPreview"]?.ToString(),
                                    End = Convert.ToDateTime(eachMeeting["end"]["dateTime"]?.ToString()).ToString(Utils.feedDateFormat),
                                    Start = Convert.ToDateTime(eachMeeting["start"]["dateTime"]?.ToString()).ToString(Utils.feedDateFormat),
                                    StartHours = showStartTime.ToString("hh:mm tt"),
                                    EndHours = showEndTime.ToString("hh:mm tt"),
                                    Location = eachMeeting["location"]["displayName"]?.ToString(),
                                    Organizer = string.IsNullOrEmpty(eachMeeting["organizer"]["emailAddress"]["name"]?.ToString()) ? eachMeeting["organizer"]["emailAddress"]["address"]?.ToString() : eachMeeting["organizer"]["emailAddress"]["name"]?.ToString()
                                };

                                foreach (var attendee in eachMeeting["attendees"])
                                {
                                    item.Attendees += attendee["emailAddress"]["name"]?.ToString() + " " + attendee["emailAddress"]["address"]?.ToString() + ", ";
                                }
                                if (!string.IsNullOrEmpty(item.Attendees))
                                {
                                    item.Attendees = item.Attendees.TrimEnd(',', ' ');
                                }
                                meetingsList.Add(item);
                            }

                             
                        }
                        
                        // Reached when every event was a series that did not occur in the window,
                        // since each non-recurring event always adds an item.
                        if(meetingsList.Count <= 0)
                        {
                            result.Add("message", "No meeting exists");
                            return false;
                        }

                        // check last time stamp - to control general flow from creating feeds again based on first time hit
                        string currentLastTime = Utils.GetShortRepresentation(JsonConvert.SerializeObject(meetingsList));

                        // The token is built from the list before sorting, so it follows the order
                        // Graph returned. An equal token from the client means nothing changed,
                        // and the items are left out of the reply.
                        if (!string.IsNullOrEmpty(lastTime) && lastTime == currentLastTime) // when pass data only when changes occurs
                        { 
                            result.Add("noChanges", "true");
                            result.Add("status", "success");
                            if (Utils.isDebug)
                            {
                                result.Add("logs", new Dictionary<string, Object>() { { "DEBUG", "No change in feed" } });
                            }
                            return true;
                        }
                        
                        // model describes Item's properties for the client; items are sorted by
                        // Item.GetCombinedTicks, and lastTime hands back the token for the next
                        // call.
                        result.Add("model", Utils.GetProperties<Item>());
                        result.Add("items", meetingsList.OrderBy(e => e.GetCombinedTicks()).ToList());
                        result.Add("lastTime", currentLastTime);
                        result.Add("status", "success");
                        return true;
                    }
                }
                else
                {
                    result.Add("message", errMsg);
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Any exception during the fetch or expansion replaces whatever was built so far,
                // with the exception as message.
                result = new Dictionary<string, Object>();
                result.Add("message", exc);
                result.Add("logs", new Dictionary<string, Object>() { { "DEBUG", exc.Message } });
                return false;
            }
        }

        // return eg: first, second , etc.,
        static string GetWeekOfMonthAsString(DateTime date, System.Globalization.Calendar calendar)
        {
            string[] weeksOfMonth = new string[] { "first", "second", "third", "fourth", "fifth" };
            DateTime firstMonthDay = new DateTime(date.Year, date.Month, 1);
            // Weeks start on Sunday, and week 1 of the year is the one holding January 1.
            // Subtracting the week of the month's first day and adding 1 therefore gives the week
            // within the month. Example: in a month whose 1st is a Saturday, the 1st is week one,
            // Sunday the 2nd starts week two and Sunday the 9th starts week three, giving third.
            int firstMonthWeek = calendar.GetWeekOfYear(firstMonthDay, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
            int targetWeek = calendar.GetWeekOfYear(date, CalendarWeekRule.FirstDay, DayOfWeek.Sunday) - firstMonthWeek + 1;
            // Weeks past the fifth give unknown. Example: a 31-day month starting on a Saturday
            // puts its 30th and 31st in a sixth week.
            return (targetWeek >= 1 && targetWeek <= weeksOfMonth.Length) ? weeksOfMonth[targetWeek - 1] : "unknown";
        }
    }
}
