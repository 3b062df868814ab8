#!/usr/bin/env python3
"""Stand-in for the maker's feedback server, which FeedbackService posts to.

Usage: python3 stubs/feedback_server.py PORT   (listens on 127.0.0.1:PORT, any path)
A POSTed JSON object of at most 4096 bytes with a subject and a description gets 201 with a new
messageId; a malformed payload gets 400, a larger one 413. Each body received is printed.
"""
import json
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MAX_BYTES = 4096


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        print(f"{self.path}: {body.decode('utf-8', 'replace')}", flush=True)
        if len(body) > MAX_BYTES:
            return self.answer(413, {"error": f"{len(body)} bytes, at most {MAX_BYTES}"})
        try:
            payload = json.loads(body)
            valid = all(isinstance(payload.get(key), str) and payload[key].strip() for key in ("subject", "description"))
        except (ValueError, AttributeError):
            valid = False
        if not valid:
            return self.answer(400, {"error": "expected a JSON object with a subject and a description"})
        self.answer(201, {"messageId": str(uuid.uuid4())})

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
