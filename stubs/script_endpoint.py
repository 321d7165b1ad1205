#!/usr/bin/env python3
# Stand-in for the online script endpoint that GoogleSheetReporter talks to (the real one is a
# hosted spreadsheet script that can't be had here). POST appends the sign-up JSON it receives as
# one line to signups.jsonl; GET answers with the release described in latest.json
# ({"version", "downloadUrl", "notes"}), re-read on every request. Both files live in the folder
# given as the second argument (default: this script's folder). The program reaches it through
# ATTENDANCE_SCRIPT_URL=http://127.0.0.1:<port>/ ; usage: script_endpoint.py [port] [folder]
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.path.dirname(os.path.abspath(__file__))


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        try:
            with open(os.path.join(FOLDER, "latest.json"), encoding="utf-8") as f:
                self.reply(200, f.read())
        except OSError:
            self.reply(404, '{"error": "no latest.json"}')

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        try:
            record = json.loads(body)
        except ValueError:
            return self.reply(400, '{"error": "not JSON"}')
        with open(os.path.join(FOLDER, "signups.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps(record, ensure_ascii=False) + "\n")
        self.reply(200, '{"result": "ok"}')


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
