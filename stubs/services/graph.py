"""Stand-in for Microsoft Graph (graph.microsoft.com/v1.0), with the Bearer token of the sign-in
stand-in checked, from stubs/data/microsoft.json:

- me/calendar/events, users/{mailbox}/calendar/events: the mailbox's events that meet the window of
  $filter, and every series master; times in the zone of a Prefer: outlook.timezone header, else UTC;
  $top events a page, the next page at @odata.nextLink ($skip).
- shares/{u!...}/driveItem: the file whose link the sharing id encodes: name, webUrl with sourcedoc,
  and a download URL.
- me/drive/sharedWithMe, me/drive, and [me|sites/{site}]/drive/items/{id}/workbook/worksheets/{sheet}/
  range(address='A1:C5'): the text of that range of a workbook the user may read."""
import base64
import datetime
import re
import urllib.parse
import zoneinfo
from standin import cell_range, load_data
from services.microsoft_login import check_token


def error(status, code, message):
    return status, "application/json", {"error": {"code": code, "message": message}}


def handle(req):
    data = load_data("microsoft")
    user = check_token(req, "https://graph.microsoft.com")
    if user is None:
        return error(401, "InvalidAuthenticationToken", "Access token is empty or invalid.")
    path = req.path.rstrip("/")
    path_lower = path.lower()
    match = re.fullmatch(r"/v1\.0/(?:me|users/([^/]+))/calendar/events", path)
    if match:
        return events(data, (match.group(1) or user).lower(), req)
    match = re.fullmatch(r"/v1\.0/shares/u!([^/]+)/driveitem", path, re.IGNORECASE)
    if match:
        link = base64.urlsafe_b64decode(match.group(1) + "=" * (-len(match.group(1)) % 4)).decode()
        item = next((f for f in data["workbooks"] + data["files"] if f["link"] == link), None)
        if item is None or user not in [item["owner"]] + item.get("sharedWith", []):
            return error(404, "itemNotFound", "The sharing link no longer exists, or you do not have permission to access it.")
        return 200, "application/json", {"id": item["id"], "name": item["name"], "webUrl": web_url(item),
                                          "@microsoft.graph.downloadUrl": "https://graph.microsoft.com/media/" + item["name"]}
    if path_lower == "/v1.0/me/drive/sharedwithme":
        return 200, "application/json", {"value": [
            {"id": w["id"], "name": w["name"], "webUrl": web_url(w), "remoteItem": {"id": w["id"], "sharepointIds": {"siteId": w["siteId"]}}}
            for w in data["workbooks"] if user in w.get("sharedWith", [])]}
    if path_lower == "/v1.0/me/drive":
        return 200, "application/json", {"id": "drive-" + user, "driveType": "business", "owner": {"user": {"email": user}}}
    match = re.fullmatch(r"/v1\.0/(?:me|sites/([^/]+))/drive/items/([^/]+)/workbook/worksheets/([^/]+)/range\(address='([^']*)'\)", path)
    if match:
        return worksheet_range(data, user, *match.groups())
    return error(400, "BadRequest", "Resource not found for the segment '%s'." % path.split("/")[-1])


def web_url(item):
    return "https://contoso.sharepoint.com/sites/Team/_layouts/15/Doc.aspx?sourcedoc=%%7B%s%%7D&file=%s&action=default" % (item["id"].upper(), item["name"])


def worksheet_range(data, user, site, item_id, sheet, address):
    book = next((w for w in data["workbooks"] if w["id"].lower() == item_id.lower()), None)
    readable = book and (user == book["owner"] if site is None else site == book["siteId"] and user in book.get("sharedWith", []))
    if not readable or sheet not in book["sheets"]:
        return error(404, "ItemNotFound", "The requested resource doesn't exist.")
    bounds = cell_range(address)
    if not bounds:
        return error(400, "InvalidArgument", "The argument is invalid or missing or has an incorrect format.")
    first_column, first_row, last_column, last_row = bounds
    rows = book["sheets"][sheet]
    cell = lambda r, c: rows[r][c] if r < len(rows) and c < len(rows[r]) else ""
    text = [[cell(r, c) for c in range(first_column, last_column + 1)] for r in range(first_row, last_row + 1)]
    return 200, "application/json", {"address": sheet + "!" + address.upper(), "text": text, "values": text}


def events(data, mailbox, req):
    zone_name = (re.search(r'outlook\.timezone="([^"]+)"', req.headers.get("Prefer", "")) or [None, "UTC"])[1]
    zone = zoneinfo.ZoneInfo(zone_name) if zone_name in zoneinfo.available_timezones() else zoneinfo.ZoneInfo("UTC")
    window = re.search(r"start/dateTime ge '([^']+)' and start/dateTime le '([^']+)'", req.query.get("$filter", ""))
    low, high = (window.group(1)[:19], window.group(2)[:19]) if window else ("0000", "9999")
    shown = lambda text, all_day: text if all_day else (
        datetime.datetime.fromisoformat(text).replace(tzinfo=datetime.timezone.utc).astimezone(zone).strftime("%Y-%m-%dT%H:%M:%S"))
    answer = []
    for e in data["calendars"].get(mailbox, []):
        start, end = shown(e["start"], e.get("isAllDay", False)), shown(e["end"], e.get("isAllDay", False))
        meets = low <= start <= high or low <= end <= high or (start <= low and end >= high)
        if "recurrence" in e or meets:
            answer.append({
                "id": e["id"], "subject": e["subject"], "bodyPreview": e["body"], "body": {"contentType": "html", "content": "<p>%s</p>" % e["body"]},
                "start": {"dateTime": start + ".0000000", "timeZone": zone_name}, "end": {"dateTime": end + ".0000000", "timeZone": zone_name},
                "isAllDay": e.get("isAllDay", False), "type": "seriesMaster" if "recurrence" in e else "singleInstance",
                "recurrence": e.get("recurrence"), "location": {"displayName": e.get("location", "")},
                "organizer": {"emailAddress": {"name": e["organizer"][0], "address": e["organizer"][1]}},
                "attendees": [{"type": "required", "emailAddress": {"name": n, "address": a}} for n, a in e.get("attendees", [])]})
    skip, top = int(req.query.get("$skip", 0)), int(req.query.get("$top", 10))
    page = {"value": answer[skip:skip + top]}
    if len(answer) > skip + top:
        query = urllib.parse.urlencode(dict(req.query, **{"$skip": skip + top}), quote_via=urllib.parse.quote)
        page["@odata.nextLink"] = "https://graph.microsoft.com" + req.path + "?" + query
    return 200, "application/json", page
