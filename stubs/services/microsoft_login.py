"""Stand-in for the Microsoft identity platform (login.microsoftonline.com).

POST /{tenant}/oauth2/v2.0/token with the password grant: for a known client id, user and password of
stubs/data/microsoft.json, a JWT for the scope's resource with an exp an hour ahead, signed with a key
made at start; the service's error answer otherwise. check_token() is how the other Microsoft
stand-ins read the Bearer tokens they are sent."""
import base64
import hashlib
import hmac
import json
import os
import re
import time
from standin import load_data

KEY = os.urandom(32)


def encode(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def issue(user, client, audience):
    now = int(time.time())
    body = encode(b'{"alg":"HS256","typ":"JWT"}') + "." + encode(json.dumps(
        {"aud": audience, "upn": user, "appid": client, "iat": now, "exp": now + 3600}).encode())
    return body + "." + encode(hmac.new(KEY, body.encode(), hashlib.sha256).digest())


def check_token(req, audience):
    """The user that the request's Bearer token names, when it is signed here, for this audience and
    not expired; else None."""
    parts = req.bearer().split(".")
    if len(parts) != 3 or not hmac.compare_digest(parts[2], encode(hmac.new(KEY, (parts[0] + "." + parts[1]).encode(), hashlib.sha256).digest())):
        return None
    claims = json.loads(base64.urlsafe_b64decode(parts[1] + "=" * (-len(parts[1]) % 4)))
    return claims["upn"] if claims["aud"] == audience and claims["exp"] > time.time() else None


def error(status, code, description):
    return status, "application/json", {"error": code, "error_description": description}


def handle(req):
    data = load_data("microsoft")
    if req.method != "POST" or not re.fullmatch(r"/[^/]+/oauth2/v2\.0/token", req.path):
        return 404, "text/plain", "Not found"
    form = req.form()
    if form.get("grant_type") != "password":
        return error(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.")
    if form.get("client_id") not in data["clients"]:
        return error(400, "unauthorized_client", "AADSTS700016: Application with identifier '%s' was not found." % form.get("client_id"))
    user = data["users"].get(form.get("username", "").lower())
    if user is None or user["password"] != form.get("password"):
        return error(400, "invalid_grant", "AADSTS50126: Error validating credentials due to invalid username or password.")
    scope = form.get("scope", "")
    audience = scope.split(" ")[0].replace("/.default", "")
    return 200, "application/json", {"token_type": "Bearer", "scope": scope, "expires_in": 3600,
                                     "access_token": issue(form["username"].lower(), form["client_id"], audience)}
