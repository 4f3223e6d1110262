"""Stand-in for the Viva Engage (Yammer) REST API (www.yammer.com/api/v1/messages/).

in_group/{id}.json and my_feed.json with threaded, limit and older_than paging: the group's (or all
groups') messages, newest first, replies among them, with the senders in references and the group's
name in meta. The Bearer token names the current user. Data: stubs/data/yammer.json."""
import re
from standin import load_data


def handle(req):
    data = load_data("yammer")
    user_id = data["tokens"].get(req.bearer())
    if user_id is None:
        return 401, "application/json", {"response": {"message": "Token not found.", "code": 16, "stat": "fail"}}
    match = re.fullmatch(r"/api/v1/messages/(?:in_group/(\d+)|my_feed)\.json", req.path)
    if not match or (match.group(1) and match.group(1) not in data["groups"]):
        return 404, "application/json", {"response": {"message": "Not found", "stat": "fail"}}
    groups = [match.group(1)] if match.group(1) else list(data["groups"])
    messages = sorted((dict(m, group_id=int(g)) for g in groups for m in data["groups"][g]["messages"]), key=lambda m: -m["id"])
    if "older_than" in req.query:
        messages = [m for m in messages if m["id"] < int(req.query["older_than"])]
    limit = int(req.query.get("limit", 20))
    page = messages[:limit]
    senders = {m["sender_id"] for m in page}
    return 200, "application/json", {
        "messages": page,
        "references": [dict(u, type="user") for u in data["users"] if u["id"] in senders],
        "meta": {"current_user_id": user_id, "older_available": len(messages) > limit,
                 "feed_name": data["groups"][match.group(1)]["name"] if match.group(1) else "My Feed"}}
