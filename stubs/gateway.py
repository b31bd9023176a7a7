#!/usr/bin/env python3
# Stand-in for the payment gateway server, which can't be had here: a small working replacement
# for the tests and the example, not the real service.
# Usage: gateway.py PATH/TO/3GPSMDK.ini
# Listens on 127.0.0.1 at the port of HOST_URL, checks each POST's authHash (SHA-256 hex of
# MERCHANT_CC_ID + params JSON text + MERCHANT_SECRET_KEY) and merchantCcid, and replies
# {"result": {...}} echoing the params with mstatus success or failure. A body that is not
# {"params":{...},"authHash":"..."} gets HTTP 500.
import hashlib
import json
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

PREFIX = '{"params":'


def read_ini(path):
    conf = {}
    with open(path, encoding="utf-8-sig") as f:
        for line in f:
            line = line.strip()
            if line and line[0] not in ";#[" and "=" in line:
                key, value = line.split("=", 1)
                conf[key.strip()] = value.strip()
    return conf


class Gateway(BaseHTTPRequestHandler):
    conf = {}

    def do_POST(self):
        length = int(self.headers.get("Content-length", "0"))
        body = urllib.parse.unquote_plus(self.rfile.read(length).decode("ascii"))
        try:
            if not body.startswith(PREFIX):
                raise ValueError("no params")
            params, end = json.JSONDecoder().raw_decode(body, len(PREFIX))
            params_text = body[len(PREFIX):end]
            auth_hash = json.loads(body)["authHash"]
            if not isinstance(params, dict):
                raise ValueError("params is not an object")
        except (ValueError, KeyError, TypeError):
            self.reply(500, {"error": "bad request body"})
            return
        ccid = self.conf.get("MERCHANT_CC_ID", "")
        expected = hashlib.sha256(
            (ccid + params_text + self.conf.get("MERCHANT_SECRET_KEY", "")).encode("utf-8")).hexdigest()
        parts = self.path.split("?")[0].strip("/").split("/")
        result = dict(params)
        result["serviceCommand"], result["serviceType"] = (["", ""] + parts)[-2:]
        if params.get("merchantCcid") != ccid:
            result.update(mstatus="failure", vResultCode="E001000000000000", merrMsg="merchantCcid is unknown")
        elif auth_hash != expected:
            result.update(mstatus="failure", vResultCode="E002000000000000", merrMsg="authHash does not match")
        else:
            result.update(mstatus="success", vResultCode="A001000000000000")
        self.reply(200, {"result": result})

    def reply(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    Gateway.conf = read_ini(sys.argv[1])
    port = urllib.parse.urlsplit(Gateway.conf["HOST_URL"]).port
    server = HTTPServer(("127.0.0.1", port), Gateway)
    print("gateway stand-in listening on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
