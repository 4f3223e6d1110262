"""Stand-in for the Facebook Graph API (graph.facebook.com), for the Facebook and Instagram connectors.

- POST /oauth/access_token: client_credentials grant; an app token only for a known app id and secret.
- GET [/vX.Y]/{page}/feed and [/vX.Y]/{page}?fields=name,...: a page's posts and name; app token checked.
- GET /vX.Y/{pageId}?fields=business_discovery.username(USER){media.limit(N){...}}: USER's media, at most
  N, for a Bearer token of the data.
Data: stubs/data/facebook.json."""
import re
from standin import load_data


def oauth_error(message, code=190, status=400):
    return status, "application/json", {"error": {"message": message, "type": "OAuthException", "code": code}}


def handle(req):
    data = load_data("facebook")
    path = re.sub(r"^/v\d+\.\d+", "", req.path).strip("/")
    if path == "oauth/access_token":
        form = req.form() if req.method == "POST" else req.query
        if form.get("grant_type") != "client_credentials" or data["apps"].get(form.get("client_id")) != form.get("client_secret"):
            return oauth_error("Error validating client secret.", code=1)
        return 200, "application/json", {"access_token": form["client_id"] + "|" + form["client_secret"], "token_type": "bearer"}
    fields = req.query.get("fields", "")
    if fields.startswith("business_discovery"):
        return business_discovery(data["instagram"], path, fields, req.bearer())
    app_id, _, secret = req.query.get("access_token", "").partition("|")
    if data["apps"].get(app_id) != secret or not secret:
        return oauth_error("Invalid OAuth access token - Cannot parse access token")
    page_id, _, edge = path.partition("/")
    page = data["pages"].get(page_id)
    if page is None:
        return oauth_error("Unsupported get request. Object with ID '%s' does not exist." % page_id, code=100)
    if edge == "feed":
        return 200, "application/json", {"data": page["posts"], "paging": {}}
    return 200, "application/json", {"id": page_id, "name": page["name"], "description": page["description"], "privacy": "OPEN"}


def business_discovery(data, page_id, fields, token):
    if token not in data["tokens"] or page_id not in data["pages"]:
        return oauth_error("Invalid OAuth access token - Cannot parse access token")
    match = re.match(r"business_discovery\.username\(([^)]*)\)\{media\.limit\((\d+)\)\{([^}]*)\}\}", fields)
    if not match or match.group(1).lower() not in data["users"]:
        return oauth_error("Invalid user id", code=110)
    wanted = match.group(3).split(",")
    media = [{k: v for k, v in m.items() if k in wanted} for m in data["users"][match.group(1).lower()]][:int(match.group(2))]
    return 200, "application/json", {"business_discovery": {"media": {"data": media}, "id": "178414" + page_id[-6:]}, "id": page_id}
