"""Stand-in for the Power BI REST API (api.powerbi.com/v1.0/myorg/groups/{group}/..., and
v1.0/myorg/... for the user's My workspace), with the Bearer token of the Microsoft sign-in stand-in
checked, from stubs/data/powerbi.json:

reports/{id}, dashboards/{id}, dashboards/{id}/tiles, datasets/{id}/refreshes, reports/{id}/ExportTo
(an export job, kept in memory), reports/{id}/exports/{exportId} (its status),
reports/{id}/exports/{exportId}/file (the PNG), and reports|dashboards/{id}/GenerateToken."""
import datetime
import re
import threading
import uuid
from standin import load_data, png
from services.microsoft_login import check_token

EXPORTS = {}
LOCK = threading.Lock()


def error(status, code, message=None):
    return status, "application/json", {"error": {"code": code, "message": message or code}}


def handle(req):
    data = load_data("powerbi")
    user = check_token(req, "https://analysis.windows.net/powerbi/api")
    if user is None:
        return 403, "application/json", {"error": {"code": "TokenExpired" if req.bearer() else "Unauthorized"}}
    path = req.path.rstrip("/")
    match = re.fullmatch(r"/v1\.0/myorg/(?:groups/([^/]+)/)?(reports|dashboards|datasets)/([^/]+)(?:/(.*))?", path, re.IGNORECASE)
    if match and match.group(1) is None:
        group = data["my_workspaces"].get(user)
    else:
        group = data["groups"].get(match.group(1).lower()) if match else None
    if group is None or user not in group["members"]:
        return error(404, "PowerBIEntityNotFound")
    kind, item_id, rest = match.group(2).lower(), match.group(3).lower(), (match.group(4) or "")
    item = group[kind].get(item_id)
    if item is None:
        return error(404, "PowerBIEntityNotFound")
    embed_url = "https://app.powerbi.com/%sEmbed?%sId=%s" % (kind[:-1], kind[:-1], item_id) + ("&groupId=" + match.group(1) if match.group(1) else "")
    if rest == "" and kind == "reports":
        return 200, "application/json", {"id": item_id, "name": item["name"], "embedUrl": embed_url, "datasetId": item["datasetId"]}
    if rest == "" and kind == "dashboards":
        return 200, "application/json", {"id": item_id, "displayName": item["name"], "embedUrl": embed_url}
    if rest == "tiles" and kind == "dashboards":
        report = group["reports"][item["reportId"]]
        return 200, "application/json", {"value": [{"id": str(uuid.uuid4()), "title": item["name"], "reportId": item["reportId"],
                                                    "datasetId": report["datasetId"], "embedUrl": embed_url}]}
    if rest == "refreshes" and kind == "datasets":
        return 200, "application/json", {"value": item["refreshes"]}
    if rest.lower() == "generatetoken" and req.method == "POST":
        expiration = datetime.datetime.utcnow() + datetime.timedelta(hours=1)
        return 200, "application/json", {"token": "H4sI" + uuid.uuid4().hex + uuid.uuid4().hex, "tokenId": str(uuid.uuid4()),
                                         "expiration": expiration.strftime("%Y-%m-%dT%H:%M:%SZ")}
    if rest.lower() == "exportto" and kind == "reports" and req.method == "POST":
        job = {"id": uuid.uuid4().hex, "reportId": item_id, "status": "Succeeded", "percentComplete": 100,
               "createdDateTime": datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%SZ"), "format": req.json().get("format")}
        with LOCK:
            EXPORTS[job["id"]] = job
        return 202, "application/json", dict(job, status="NotStarted", percentComplete=0)
    match = re.fullmatch(r"exports/([^/]+)(/file)?", rest)
    job = EXPORTS.get(match.group(1)) if match and kind == "reports" else None
    if job is None or job["reportId"] != item_id:
        return error(404, "ExportNotFound")
    if match.group(2):
        return 200, "image/png", png(16, 9, (240, 200, 20))
    return 200, "application/json", job
