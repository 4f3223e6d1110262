"""Stand-in for the FlightStats FIDS API (api.flightstats.com/flex/fids/rest/v1/json/{airport}/{direction}).

Checks appId and appKey, and answers the airport's flights of that direction from
stubs/data/flightstats.json with the requested fields, sorted by the sort fields; a timeWindowEnd
(minutes) leaves out the flights scheduled later than that after now."""
import datetime
import re
from standin import load_data


def error(status, code, message):
    return status, "application/json", {"error": {"httpStatusCode": status, "errorCode": code, "errorMessage": message}}


def handle(req):
    data = load_data("flightstats")
    match = re.fullmatch(r"/flex/fids/rest/v1/json/([^/]+)/(arrivals|departures)", req.path)
    if not match:
        return error(404, "NOT_FOUND", "No such resource: " + req.path)
    if data["apps"].get(req.query.get("appId")) != req.query.get("appKey"):
        return error(403, "AUTH_FAILURE", "Application is not authorized: check appId and appKey")
    airport, direction = match.group(1).upper(), match.group(2)
    if airport not in data["airports"]:
        return error(400, "BAD_AIRPORT", "Unknown airport code " + airport)
    flights = data["airports"][airport][direction]
    if req.query.get("timeWindowEnd"):
        end = datetime.datetime.now() + datetime.timedelta(minutes=int(req.query["timeWindowEnd"]))
        flights = [f for f in flights if datetime.datetime.fromisoformat(f["scheduledDate"] + "T" + f["currentTime"]) <= end]
    for field in reversed([f for f in req.query.get("sortFields", "").split(",") if f]):
        flights = sorted(flights, key=lambda f: str(f.get(field, "")))
    fields = [f for f in req.query.get("requestedFields", "").split(",") if f]
    if fields:
        flights = [{k: v for k, v in f.items() if k in fields} for f in flights]
    return 200, "application/json", {"fidsData": flights}
