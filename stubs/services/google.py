"""Stand-in for Google's APIs, from stubs/data/google.json (a test service account with its key pair):

- www.googleapis.com/oauth2/v4/token: the jwt-bearer grant; the assertion's RS256 signature is checked
  with openssl against the public key of the service account in iss (each part in base64url, as JWT
  has it), then a token for the scope asked is issued; status 400 and the service's error otherwise.
- www.googleapis.com/calendar/v3/calendars/{id}/events: the events of a calendar shared with the
  account that meet timeMin..timeMax, ordered by start.
- sheets.googleapis.com/v4/spreadsheets/{id}/values/{sheet}!{range}: the range's cells, trailing
  empty cells and rows left off; 403, 400 and 404 as the service answers them."""
import base64
import datetime
import hashlib
import hmac
import json
import os
import re
import subprocess
import tempfile
import time
from standin import cell_range, load_data

KEY = os.urandom(32)


def decode(text):
    return base64.b64decode(text.replace("-", "+").replace("_", "/") + "=" * (-len(text) % 4))


def verified(public_key, signed, signature):
    with tempfile.TemporaryDirectory() as folder:
        paths = [os.path.join(folder, name) for name in ("key.pem", "data", "sig")]
        for path, content in zip(paths, (public_key.encode(), signed.encode(), signature)):
            with open(path, "wb") as f:
                f.write(content)
        return subprocess.run(["openssl", "dgst", "-sha256", "-verify", paths[0], "-signature", paths[2], paths[1]],
                              capture_output=True).returncode == 0


def sign(claims):
    body = base64.urlsafe_b64encode(json.dumps(claims).encode()).decode().rstrip("=")
    return "ya29." + body + "." + hmac.new(KEY, body.encode(), hashlib.sha256).hexdigest()


def token_claims(req):
    """The account and scope of a token issued here and not expired, else None."""
    token = req.query.get("access_token") or req.bearer()
    parts = token[5:].split(".") if token.startswith("ya29.") else []
    if len(parts) != 2 or not hmac.compare_digest(parts[1], hmac.new(KEY, parts[0].encode(), hashlib.sha256).hexdigest()):
        return None
    claims = json.loads(decode(parts[0]))
    return claims if claims["exp"] > time.time() else None


def google_error(status, message, reason):
    return status, "application/json", {"error": {"code": status, "message": message, "status": reason}}


def handle(req):
    data = load_data("google")
    if req.host == "www.googleapis.com" and req.path == "/oauth2/v4/token":
        return token(data, req)
    claims = token_claims(req)
    if claims is None:
        return google_error(401, "Request had invalid authentication credentials.", "UNAUTHENTICATED")
    match = re.fullmatch(r"/calendar/v3/calendars/([^/]+)/events", req.path)
    if req.host == "www.googleapis.com" and match:
        return events(data, claims, match.group(1), req)
    match = re.fullmatch(r"/v4/spreadsheets/([^/]+)/values/(.+)", req.path)
    if req.host == "sheets.googleapis.com" and match:
        return values(data, claims, match.group(1), match.group(2))
    return google_error(404, "Not Found", "NOT_FOUND")


def token(data, req):
    fail = lambda description: (400, "application/json", {"error": "invalid_grant", "error_description": description})
    form = req.form() if req.method == "POST" else {}
    if form.get("grant_type") != "urn:ietf:params:oauth:grant-type:jwt-bearer":
        return 400, "application/json", {"error": "unsupported_grant_type", "error_description": "Invalid grant_type: " + form.get("grant_type", "")}
    parts = form.get("assertion", "").split(".")
    if any(not re.fullmatch(r"[A-Za-z0-9_-]+", part) for part in parts):
        return fail("Invalid JWT: the assertion is not in base64url.")
    try:
        claims = json.loads(decode(parts[1]))
        account = data["service_accounts"][claims["iss"]]
    except (IndexError, ValueError, KeyError):
        return fail("Invalid JWT: the assertion or its issuer could not be read.")
    if not verified(account["public_key"], parts[0] + "." + parts[1], decode(parts[2])):
        return fail("Invalid JWT Signature.")
    if claims.get("aud") != "https://www.googleapis.com/oauth2/v4/token" or not claims.get("iat", 0) - 300 < time.time() < claims.get("exp", 0):
        return fail("Invalid JWT: Token must be a short-lived token (60 minutes) and in a reasonable timeframe.")
    return 200, "application/json", {"access_token": sign({"sub": claims["iss"], "scope": claims.get("scope", ""), "exp": time.time() + 3600}),
                                     "expires_in": 3599, "token_type": "Bearer"}


def events(data, claims, calendar_id, req):
    calendar = data["calendars"].get(calendar_id)
    if "calendar" not in claims["scope"]:
        return google_error(403, "Request had insufficient authentication scopes.", "PERMISSION_DENIED")
    if calendar is None or claims["sub"] not in calendar["readers"]:
        return google_error(404, "Not Found", "NOT_FOUND")
    moment = lambda edge: edge.get("dateTime") or edge["date"] + "T00:00:00Z"
    low, high = req.query.get("timeMin", "0000"), req.query.get("timeMax", "9999")
    items = sorted((dict(e, kind="calendar#event", status="confirmed") for e in calendar["events"]
                    if moment(e["end"]) > low and moment(e["start"]) < high), key=lambda e: moment(e["start"]))
    return 200, "application/json", {"kind": "calendar#events", "summary": calendar_id, "items": items}


def values(data, claims, sheet_id, address):
    book = data["spreadsheets"].get(sheet_id)
    if book is None:
        return google_error(404, "Requested entity was not found.", "NOT_FOUND")
    if claims["sub"] not in book["readers"] or "spreadsheets" not in claims["scope"]:
        return google_error(403, "The caller does not have permission", "PERMISSION_DENIED")
    sheet, _, cells = address.rpartition("!")
    bounds = cell_range(cells)
    if sheet not in book["sheets"] or not bounds:
        return google_error(400, "Unable to parse range: " + address, "INVALID_ARGUMENT")
    first_column, first_row, last_column, last_row = bounds
    rows = [row[first_column:last_column + 1] for row in book["sheets"][sheet][first_row:last_row + 1]]
    rows = [row[:max([i + 1 for i, cell in enumerate(row) if cell != ""] or [0])] for row in rows]
    while rows and not rows[-1]:
        rows.pop()
    answer = {"range": sheet + "!" + cells.upper(), "majorDimension": "ROWS"}
    if rows:
        answer["values"] = rows
    return 200, "application/json", answer
