"""Stand-in for the monday.com GraphQL API (api.monday.com/v2/).

Checks the key in Authorization and answers the two queries that the connector sends, reading the
board id, group id and item limit from the query text: a board's groups, and a group's items_page
with their column values, from the boards in stubs/data/monday.json."""
import re
from standin import load_data


def column_value(column, value):
    answer = {"type": column["type"], "text": value if isinstance(value, str) else value.get("text", ""),
              "column": {"type": column["type"], "title": column["title"]}}
    if column["type"] == "status":
        answer["label_style"] = {"color": value["color"]}
    if column["type"] == "last_updated":
        answer["updater"] = {"name": value["updater"]}
    return answer


def handle(req):
    data = load_data("monday")
    if req.method != "POST" or req.path.rstrip("/") != "/v2":
        return 404, "application/json", {"errors": [{"message": "Not found"}]}
    if req.headers.get("Authorization", "") not in data["keys"]:
        return 401, "application/json", {"errors": [{"message": "Not Authenticated"}], "status_code": 401}
    query = req.json().get("query", "")
    board_id = re.search(r"boards\s*\(\s*ids\s*:\s*\[?\s*(\d+)", query)
    board = data["boards"].get(board_id.group(1)) if board_id else None
    if board is None:
        return 200, "application/json", {"data": {"boards": []}}
    group_id = re.search(r"groups\s*\(\s*ids\s*:\s*\"([^\"]*)\"", query)
    if not group_id:
        return 200, "application/json", {"data": {"boards": [{"groups": [{"id": g["id"], "title": g["title"]} for g in board["groups"]]}]}}
    limit = re.search(r"limit\s*:\s*(\d+)", query)
    limit = int(limit.group(1)) if limit else 25
    groups = []
    for group in (g for g in board["groups"] if g["id"] == group_id.group(1)):
        items = [{"name": item["name"], "creator": {"name": item["creator"]},
                  "column_values": [column_value(c, item["values"].get(c["id"], "")) for c in board["columns"]]}
                 for item in group["items"][:limit]]
        groups.append({"items_page": {"items": items}})
    return 200, "application/json", {"data": {"boards": [{"groups": groups}]}}
