"""Stand-in for the Swiss Open Journey Planner (api.opentransportdata.swiss/ojp2020, OJP 1.0 XML).

Checks the key in Authorization, reads StopPlaceRef, StopEventType, NumberOfResults and DepArrTime
from the stop event request, and answers the station's next stop events at or after DepArrTime from
the daily timetable in stubs/data/ojp.json (times in UTC; an event with a date runs on that day
only), as OJP XML."""
import datetime
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape
from standin import load_data

NS = {"ojp": "http://www.vdv.de/ojp", "siri": "http://www.siri.org.uk/siri"}


def text(tag, value):
    return "<ojp:%s><ojp:Text xml:lang=\"de\">%s</ojp:Text></ojp:%s>" % (tag, escape(value), tag)


def stop_event(n, station_ref, station, event, kind, when):
    planned = when.strftime("%Y-%m-%dT%H:%M:%SZ")
    estimated = (when + datetime.timedelta(minutes=event.get("delay", 0))).strftime("%Y-%m-%dT%H:%M:%SZ")
    service = "ServiceArrival" if kind == "arrival" else "ServiceDeparture"
    return ("<ojp:StopEventResult><ojp:ResultId>%d</ojp:ResultId><ojp:StopEvent>"
            "<ojp:ThisCall><ojp:CallAtStop><siri:StopPointRef>%s</siri:StopPointRef>%s%s"
            "<ojp:%s><ojp:TimetabledTime>%s</ojp:TimetabledTime><ojp:EstimatedTime>%s</ojp:EstimatedTime></ojp:%s>"
            "</ojp:CallAtStop></ojp:ThisCall>"
            "<ojp:Service>%s%s%s</ojp:Service>"
            "<ojp:Extension>%s%s</ojp:Extension>"
            "</ojp:StopEvent></ojp:StopEventResult>") % (
        n, escape(station_ref), text("StopPointName", station), text("PlannedQuay", event["platform"]),
        service, planned, estimated, service,
        text("PublishedLineName", event["line"]), text("OriginText", event["origin"]), text("DestinationText", event["destination"]),
        text("PublishedJourneyNumber", event["journey"]), text("OperatorName", event["operator"]))


def handle(req):
    data = load_data("ojp")
    if req.method != "POST" or req.path.rstrip("/") != "/ojp2020":
        return 404, "text/plain", "Not found"
    if req.headers.get("Authorization", "") not in data["keys"]:
        return 401, "text/plain", "Unauthorized: invalid API key"
    try:
        root = ET.fromstring(req.body)
    except ET.ParseError as e:
        return 400, "text/plain", "Malformed request: %s" % e
    find = lambda path: (root.findtext(".//ojp:" + path, default="", namespaces=NS) or "").strip()
    station_ref, kind = find("StopPlaceRef"), find("StopEventType").lower() or "departure"
    count = int(find("NumberOfResults") or 10)
    after = datetime.datetime.strptime(find("DepArrTime")[:19], "%Y-%m-%dT%H:%M:%S") if find("DepArrTime") else datetime.datetime.utcnow()
    station = data["stations"].get(station_ref)
    results = []
    if station:
        for day in range(2):
            date = after.date() + datetime.timedelta(days=day)
            for event in sorted(station["events"], key=lambda e: e["time"]):
                when = datetime.datetime.combine(date, datetime.datetime.strptime(event["time"], "%H:%M").time())
                if when >= after and event.get("date", date.isoformat()) == date.isoformat() and kind in ("both", event["type"]) and len(results) < count:
                    results.append(stop_event(len(results) + 1, station_ref, station["name"], event, event["type"], when))
    now = datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%SZ")
    return 200, "application/xml", (
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
        "<siri:OJP xmlns:siri=\"http://www.siri.org.uk/siri\" xmlns:ojp=\"http://www.vdv.de/ojp\" version=\"1.0\">"
        "<siri:OJPResponse><siri:ServiceDelivery><siri:ResponseTimestamp>%s</siri:ResponseTimestamp>"
        "<siri:ProducerRef>OJP</siri:ProducerRef><ojp:OJPStopEventDelivery><siri:ResponseTimestamp>%s</siri:ResponseTimestamp>"
        "<siri:Status>true</siri:Status>%s</ojp:OJPStopEventDelivery></siri:ServiceDelivery></siri:OJPResponse></siri:OJP>"
    ) % (now, now, "".join(results))
