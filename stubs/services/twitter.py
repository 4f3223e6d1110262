"""Stand-in for the X API (api.twitter.com).

- POST /oauth2/token: Basic key:secret and grant_type=client_credentials; a bearer token for a known key.
- GET /2/tweets/search/recent: the posts of the user in from:USER of the query, at most max_results,
  with public_metrics and their photos in includes.media; a query term that is not is:retweet, is:reply,
  is:quote (each may be negated) or from:USER (in brackets or not) is refused.
- GET /2/users?ids=...: username, name and profile_image_url.
Data: stubs/data/twitter.json."""
import base64
import re
from standin import load_data


def handle(req):
    data = load_data("twitter")
    if req.path == "/oauth2/token":
        auth = req.headers.get("Authorization", "")
        key, _, secret = base64.b64decode(auth[6:]).decode().partition(":") if auth.startswith("Basic ") else ("", "", "")
        if req.form().get("grant_type") != "client_credentials" or data["apps"].get(key) != secret:
            return 403, "application/json", {"errors": [{"code": 99, "message": "Unable to verify your credentials", "label": "authenticity_token_error"}]}
        return 200, "application/json", {"token_type": "bearer", "access_token": "AAAA" + key}
    if req.bearer()[4:] not in data["apps"]:
        return 401, "application/json", {"title": "Unauthorized", "type": "about:blank", "status": 401, "detail": "Unauthorized"}
    if req.path == "/2/tweets/search/recent":
        bad = [t for t in req.query.get("query", "").split() if not re.fullmatch(r"-?is:(retweet|reply|quote)|\(?from:\w+\)?", t)]
        if bad:
            return 400, "application/json", {"errors": [{"parameters": {"query": [req.query["query"]]}, "message": "Invalid query: " + bad[0]}],
                                              "title": "Invalid Request", "detail": "One or more parameters to your request was invalid."}
        user = re.search(r"from:(\w+)", req.query.get("query", ""))
        account = next((u for u in data["users"] if user and u["username"].lower() == user.group(1).lower()), None)
        posts = (account or {}).get("posts", [])[:int(req.query.get("max_results", 10))]
        if not posts:
            return 200, "application/json", {"meta": {"result_count": 0}}
        keys = {k for p in posts for k in p.get("attachments", {}).get("media_keys", [])}
        return 200, "application/json", {"data": [dict(p, author_id=account["id"]) for p in posts],
                                          "includes": {"media": [m for m in data["media"] if m["media_key"] in keys]},
                                          "meta": {"result_count": len(posts)}}
    if req.path == "/2/users":
        ids = req.query.get("ids", "").split(",")
        return 200, "application/json", {"data": [{k: v for k, v in u.items() if k != "posts"} for u in data["users"] if u["id"] in ids]}
    return 404, "application/json", {"title": "Not Found Error", "status": 404}
