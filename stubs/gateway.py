#!/usr/bin/env python3
"""Stand-in for the Claude gateway server, for local runs and tests of the configurator.

Serves only GET /v1/models on 127.0.0.1. A request whose key (Authorization: Bearer <key>
or x-api-key: <key>) is one of the --key values gets 200 with the model list; any other
gets 401. Every other path gets 404.

    python3 stubs/gateway.py --port 8787 --key KEY1 --key KEY2 [--model ID ...]
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEFAULT_MODELS = ["claude-sonnet-5", "claude-opus-5", "claude-haiku-4.5"]


def make_handler(keys, models):
    class Handler(BaseHTTPRequestHandler):
        def answer(self, status, body):
            data = json.dumps(body).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path.split("?")[0] != "/v1/models":
                return self.answer(404, {"error": "not found"})
            auth = self.headers.get("Authorization", "")
            offered = [auth[7:].strip() if auth.startswith("Bearer ") else None,
                       self.headers.get("x-api-key")]
            # Each offered key is looked up among the accepted ones; either header is enough.
            if any(key in keys for key in offered if key):
                return self.answer(200, {"data": [{"id": m, "type": "model"} for m in models]})
            self.answer(401, {"error": "invalid api key"})

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Claude gateway server.")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--key", action="append", required=True, help="accepted key; repeatable")
    parser.add_argument("--model", action="append", help="model id to list; repeatable")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port),
                                 make_handler(set(args.key), args.model or DEFAULT_MODELS))
    print(f"gateway stand-in on http://127.0.0.1:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
