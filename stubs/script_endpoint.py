#!/usr/bin/env python3
# Stand-in for the online script endpoint that GoogleSheetReporter talks to (the real one is a
# hosted spreadsheet script that can't be had here). Listens on 127.0.0.1 at the given port. A POST
# with a JSON body appends the body as one line to the given file and answers 200; a GET answers
# {"version", "downloadUrl", "notes"} with the values it was started with. The program reaches it
# through ATTENDANCE_SCRIPT_URL=http://127.0.0.1:<port>/ .
# Usage: script_endpoint.py PORT SIGNUPS_FILE VERSION [DOWNLOAD_URL] [NOTES]
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT, SIGNUPS, VERSION = int(sys.argv[1]), sys.argv[2], sys.argv[3]
LATEST = {"version": VERSION,
          "downloadUrl": sys.argv[4] if len(sys.argv) > 4 else "",
          "notes": sys.argv[5] if len(sys.argv) > 5 else ""}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.reply(200, LATEST)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        try:
            record = json.loads(body)
        except ValueError:
            return self.reply(400, {"error": "not JSON"})
        with open(SIGNUPS, "a", encoding="utf-8") as f:
            f.write(json.dumps(record, ensure_ascii=False) + "\n")
        self.reply(200, {"result": "ok"})


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
