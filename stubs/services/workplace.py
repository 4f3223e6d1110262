"""Stand-in for the Workplace Graph API (graph.workplace.com).

GET /{group}/feed and GET /{group}?fields=name,...: a group's posts and name from
stubs/data/workplace.json, for an access_token of the data."""
from standin import load_data


def handle(req):
    data = load_data("workplace")
    if req.query.get("access_token") not in data["tokens"]:
        return 400, "application/json", {"error": {"message": "Invalid OAuth access token.", "type": "OAuthException", "code": 190}}
    group_id, _, edge = req.path.strip("/").partition("/")
    group = data["groups"].get(group_id)
    if group is None:
        return 400, "application/json", {"error": {"message": "Unsupported get request. Object with ID '%s' does not exist." % group_id,
                                                   "type": "GraphMethodException", "code": 100}}
    if edge == "feed":
        return 200, "application/json", {"data": group["posts"]}
    return 200, "application/json", {"id": group_id, "name": group["name"], "privacy": "CLOSED", "member_count": group["member_count"]}
