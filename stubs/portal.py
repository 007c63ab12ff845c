#!/usr/bin/env python3
"""Stand-in for the relay portal that FenteRa posts its requests to.

Serves HTTPS on 127.0.0.1 at the given port and answers POST /aae/NAME for the requests that
Form1 sends, from users, tickets and devices that it keeps in memory. Each request's path and
body are printed on stderr.

    python3 stubs/portal.py PORT [--relay ADDR]... [--stun ADDR]... [--turn ADDR]...

The certificate and key default to cert.pem and key.pem beside this file.
"""
import argparse
import http.server
import os
import secrets
import ssl
import sys
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
FAILED = "1"

users = {}      # user ID -> {"passwd", "ssoflag", "cusid"}
tickets = {}    # user ticket -> user ID
devices = {}    # (user ID, devicemd5mac) -> {"deviceid", "deviceticket", "devicename", "deviceservice", "devicestatus"}
options = None


def elements(children):
    """(name, value) pairs as elements in order; a value that is a list of pairs nests them."""
    return "".join("<%s>%s</%s>" % (name, elements(value) if isinstance(value, list) else escape(value), name)
                   for name, value in children)


def reply(root, status, *children):
    """The reply document: root, its status, then the children."""
    return elements([(root, [("status", status)] + list(children))])


def service_area(request, root):
    if root == "getserviceareabyticket":
        found = request.findtext("userticket", "") in tickets
    else:
        found = request.findtext("userid", "") != ""
    return reply(root, "0", ("servicearea", "localhost:%d" % options.port)) if found else reply(root, FAILED)


def registration(request, root):
    user_id = request.findtext("userid", "")
    if user_id == "" or user_id in users:
        return reply(root, FAILED)
    users[user_id] = {"passwd": request.findtext("passwd", ""),
                      "ssoflag": request.findtext("ssoflag", ""),
                      "cusid": "C%06d" % (len(users) + 1)}
    return reply(root, "0")


def login(request, root):
    if root == "loginbyticket":
        user_id = tickets.get(request.findtext("userticket", ""))
    else:
        user_id = request.findtext("userid", "")
        if user_id in users and users[user_id]["passwd"] != request.findtext("passwd", ""):
            user_id = None
    if user_id not in users:
        return reply(root, FAILED)
    user = users[user_id]
    user_ticket = secrets.token_hex(16)
    tickets[user_ticket] = user_id
    key = (user_id, request.findtext("devicemd5mac", ""))
    if key not in devices:
        # devicetype stands at positions 6 and 7 of the device ID.
        devices[key] = {"deviceid": "%06d%s" % (len(devices) + 1, request.findtext("devicetype", "").zfill(2))}
    device = devices[key]
    device.update(deviceticket=secrets.token_hex(16), devicestatus="1",
                  devicename=request.findtext("devicename", ""),
                  deviceservice=request.findtext("deviceservice", ""))
    children = [("cusid", user["cusid"]), ("userticket", user_ticket),
                ("deviceticket", device["deviceticket"]), ("deviceid", device["deviceid"]),
                ("ssoflag", user["ssoflag"])]
    children += [("relayinfo", a) for a in options.relay]
    children += [("stuninfo", a) for a in options.stun]
    children += [("turninfo", a) for a in options.turn]
    return reply(root, "0", *children)


def list_profile(request, root):
    user_id = tickets.get(request.findtext("userticket", ""))
    if user_id is None or users[user_id]["cusid"] != request.findtext("cusid", ""):
        return reply(root, FAILED)
    profiles = [("profile", [(name, device[name]) for name in ("deviceid", "devicestatus", "devicename", "deviceservice")])
                for (owner, _), device in devices.items() if owner == user_id]
    return reply(root, "0", *profiles)


def session_device(request):
    """The device of a matching cusid, deviceid and deviceticket, or None."""
    for (owner, _), device in devices.items():
        if (device["deviceid"] == request.findtext("deviceid", "")
                and users[owner]["cusid"] == request.findtext("cusid", "")
                and device["deviceticket"] is not None
                and device["deviceticket"] == request.findtext("deviceticket", "")):
            return device
    return None


def session(request, root):
    device = session_device(request)
    if device is None:
        return reply(root, FAILED)
    if root == "updateprofile":
        for name in ("devicename", "deviceservice", "devicestatus"):
            device[name] = request.findtext("profile/" + name, "")
    elif root == "logout":
        device.update(deviceticket=None, devicestatus="0")
    return reply(root, "0")


class Portal(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        print(self.path, body, file=sys.stderr, flush=True)
        name = self.path.rsplit("/", 1)[-1]
        if not self.path.startswith("/aae/") or name not in HANDLERS:
            self.send_error(404)
            return
        try:
            request = ET.fromstring(body)
        except ET.ParseError:
            self.send_error(400)
            return
        data = HANDLERS[name](request, name).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


HANDLERS = {"registration": registration, "getservicearea": service_area,
            "getserviceareabyticket": service_area, "login": login, "loginbyticket": login,
            "listprofile": list_profile, "updateprofile": session, "keepalive": session,
            "logout": session}


def main():
    global options
    parser = argparse.ArgumentParser(description="Stand-in for the relay portal.")
    parser.add_argument("port", type=int)
    parser.add_argument("--relay", action="append", default=[], help="a relayinfo entry of the login reply")
    parser.add_argument("--stun", action="append", default=[], help="a stuninfo entry of the login reply")
    parser.add_argument("--turn", action="append", default=[], help="a turninfo entry of the login reply")
    parser.add_argument("--cert", default=os.path.join(HERE, "cert.pem"))
    parser.add_argument("--key", default=os.path.join(HERE, "key.pem"))
    options = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert, options.key)
    server = http.server.HTTPServer(("127.0.0.1", options.port), Portal)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("portal listening on https://localhost:%d" % options.port, file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
