#!/usr/bin/env python3
"""Stand-in for the Anthropic Messages API (POST /v1/messages), on 127.0.0.1 only.

The scene assistant (Core SceneAssistant, through the Anthropic SDK) reaches it when
ANTHROPIC_BASE_URL=http://127.0.0.1:PORT is set. It checks what the real API checks on the
paths the program uses (the key, sent as x-api-key or as Authorization: Bearer, the JSON body, that every tool_result answers a tool_use
of the previous assistant turn) and plays the model's part from the request itself:
- a user turn that names one of the request's tools followed by a JSON object
  ("set_light {"targets":["*"],"intensity":100,"color":"#0000FF"}") gets a tool_use turn
  calling that tool with those arguments (stop_reason "tool_use");
- the turn after the tool results gets a final text that quotes each tool's result;
- anything else gets a text turn that lists the tools offered.
A key that does not start with "sk-ant-" is refused with 401, as the API refuses an unknown key.
Usage: python3 messages.py [PORT]   (0 or nothing: a free port; the port is printed on stdout)
"""
import json
import re
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def error(kind, message):
    return {"type": "error", "error": {"type": kind, "message": message}}


def text_of(content):
    if isinstance(content, str):
        return content
    return "\n".join(b.get("text", "") for b in content if b.get("type") == "text")


def answer(req):
    """The model's turn for this request, or (status, error body)."""
    messages = req.get("messages")
    if not isinstance(messages, list) or not messages or messages[-1].get("role") != "user":
        return 400, error("invalid_request_error", "messages: the last message must be a user turn")
    if not req.get("model") or not isinstance(req.get("max_tokens"), int):
        return 400, error("invalid_request_error", "model and max_tokens are required")
    tools = {t["name"]: t for t in req.get("tools") or [] if "name" in t}
    last = messages[-1]["content"]
    results = [b for b in last if isinstance(b, dict) and b.get("type") == "tool_result"] if isinstance(last, list) else []
    if results:
        previous = messages[-2] if len(messages) > 1 else {}
        asked = {b.get("id") for b in previous.get("content") or [] if isinstance(b, dict) and b.get("type") == "tool_use"}
        if previous.get("role") != "assistant" or any(r.get("tool_use_id") not in asked for r in results):
            return 400, error("invalid_request_error", "tool_result blocks must answer the tool_use blocks of the previous assistant turn")
        lines = []
        for r in results:
            c = r.get("content")
            lines.append(("Erreur : " if r.get("is_error") else "") + (c if isinstance(c, str) else text_of(c or [])))
        return 200, turn(req, [{"type": "text", "text": "\n".join(lines)}], "end_turn")
    said = text_of(last)
    for name in tools:
        m = re.search(r"\b" + re.escape(name) + r"\s*(\{.*\})", said, re.S)
        if m:
            try:
                args = json.loads(m.group(1))
            except ValueError:
                break
            block = {"type": "tool_use", "id": "toolu_" + uuid.uuid4().hex[:24], "name": name, "input": args}
            return 200, turn(req, [{"type": "text", "text": name}, block], "tool_use")
    return 200, turn(req, [{"type": "text", "text": "Outils : " + ", ".join(tools)}], "end_turn")


def turn(req, content, stop):
    size = len(json.dumps(req))
    return {
        "id": "msg_" + uuid.uuid4().hex[:24], "type": "message", "role": "assistant",
        "model": req["model"], "content": content, "stop_reason": stop, "stop_sequence": None,
        "usage": {"input_tokens": size // 4, "output_tokens": len(json.dumps(content)) // 4,
                  "cache_creation_input_tokens": 0, "cache_read_input_tokens": 0},
    }


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("request-id", "req_" + uuid.uuid4().hex[:24])
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.split("?")[0] != "/v1/messages":
            return self.reply(404, error("not_found_error", "Not found: " + self.path))
        bearer = self.headers.get("Authorization") or ""
        key = self.headers.get("x-api-key") or (bearer[7:] if bearer.startswith("Bearer ") else "")
        if not key.startswith("sk-ant-"):
            return self.reply(401, error("authentication_error", "invalid x-api-key"))
        try:
            req = json.loads(body)
        except ValueError:
            return self.reply(400, error("invalid_request_error", "the body is not JSON"))
        self.reply(*answer(req))

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
