"""Stand-in for the LiveAIHost backend (a separate Python program that is not part of this
repository). It serves every call of shared/backend-contract.md on 127.0.0.1:8000 with the
Python standard library only, keeping its state in memory:

- accounts, the AI queue, the configuration and the figures come from what was posted and from
  the events it sent; the AI reply is a plain stand-in for the AI provider;
- the licence calls always refuse, and XLSX/PDF exports are blocked;
- TTS hands the text to `espeak-ng --stdout` (503 when it is absent);
- /chat/ws is a WebSocket that carries one JSON text frame per event;
- stand-in inputs: POST /stream/events sends one event, and while a simulation or a TikTok
  connection runs, one viewer event is made every two seconds through the same path.

Start it with `python3 stubs/Backend/main.py`; the program starts it as `Backend/main.py`.
"""

import base64
import csv
import hashlib
import io
import json
import random
import shutil
import socket
import struct
import subprocess
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HOST, PORT = "127.0.0.1", 8000
WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
EVENT_TYPES = ("message", "gift", "follow", "share", "viewer_count",
               "ai_reply", "voice_warning", "user_disconnect")

lock = threading.RLock()
state = {
    "accounts": {},  # id -> {"id", "username", "status"}, in insertion order
    "selected": None,
    "queue": [],  # pending {"id", "username", "text"}
    "next_queue_id": 1,
    "counts": {"chats": 0, "gifts": 0, "follows": 0, "shares": 0, "ai_responses": 0},
    "total_events": 0,
    "viewers": 0,
    "income": 0,
    "stream": "offline",
    "tiktok": {"status": "offline", "unique_id": None, "last_error": None},
    "config": {
        "ai": {"provider": "Kimi (Moonshot)", "model": "kimi/k3", "temperature": 0.7, "max_tokens": 1000},
        "voice": {"name": "id-ID-ArdiNeural", "speed": 0, "pitch": 0},
        "stream": {"tiktok_username": "", "host_name": "AI Host"},
        "theme": "System",
    },
}
clients = []  # WebSocket connections: (socket, send lock)


# ----- WebSocket -----

def ws_frame(opcode, payload):
    header = bytes([0x80 | opcode])
    n = len(payload)
    if n < 126:
        header += bytes([n])
    elif n < 65536:
        header += bytes([126]) + struct.pack(">H", n)
    else:
        header += bytes([127]) + struct.pack(">Q", n)
    return header + payload


def ws_send_all(event):
    data = ws_frame(0x1, json.dumps(event).encode("utf-8"))
    with lock:
        targets = list(clients)
    for client in targets:
        sock, send_lock = client
        try:
            with send_lock:
                sock.sendall(data)
        except OSError:
            with lock:
                if client in clients:
                    clients.remove(client)


def read_exact(stream, n):
    data = stream.read(n)
    if data is None or len(data) < n:
        raise ConnectionError("socket closed")
    return data


def ws_read_frame(stream):
    b1, b2 = read_exact(stream, 2)
    opcode, masked, n = b1 & 0x0F, b2 & 0x80, b2 & 0x7F
    if n == 126:
        n = struct.unpack(">H", read_exact(stream, 2))[0]
    elif n == 127:
        n = struct.unpack(">Q", read_exact(stream, 8))[0]
    mask = read_exact(stream, 4) if masked else b"\0\0\0\0"
    payload = bytes(b ^ mask[i % 4] for i, b in enumerate(read_exact(stream, n)))
    return opcode, payload


# ----- events and figures -----

def send_event(event):
    """The one path every event takes: counted, queued when it is a question, then sent."""
    kind = event.get("type", "message")
    with lock:
        state["total_events"] += 1
        if kind == "message":
            state["counts"]["chats"] += 1
            text = str(event.get("text", "")).strip()
            if text.endswith("?"):
                state["queue"].append({"id": str(state["next_queue_id"]),
                                       "username": event.get("username", "viewer"), "text": text})
                state["next_queue_id"] += 1
        elif kind == "gift":
            state["counts"]["gifts"] += 1
            state["income"] += int(event.get("coins", 0) or 0)
        elif kind == "follow":
            state["counts"]["follows"] += 1
        elif kind == "share":
            state["counts"]["shares"] += 1
        elif kind == "viewer_count":
            state["viewers"] = int(event.get("count", 0))
        elif kind == "ai_reply":
            state["counts"]["ai_responses"] += 1
    ws_send_all(event)
    if kind == "gift":
        ws_send_all({"type": "voice_warning",
                     "text": f"Belum ada rekaman suara untuk gift {event.get('gift_name', 'Gift')}"})


def stats():
    with lock:
        return dict(state["counts"], total_events=state["total_events"])


def simulation_loop():
    """One viewer event every two seconds while a simulation or a TikTok connection runs."""
    while True:
        time.sleep(2)
        with lock:
            running = state["stream"] == "online" or state["tiktok"]["status"] == "connected"
            viewers = max(0, state["viewers"] + random.randint(-3, 5))
        if running:
            send_event({"type": "viewer_count", "count": viewers})


def finish_tiktok_connect(unique_id):
    time.sleep(1)
    with lock:
        if state["tiktok"]["status"] == "connecting" and state["tiktok"]["unique_id"] == unique_id:
            state["tiktok"]["status"] = "connected"


def ai_reply_for(item):
    """Stand-in for the AI provider: a plain answer built from the question."""
    question = item["text"].rstrip("?").strip()
    return f"Pertanyaan bagus, @{item['username']}! Soal \"{question}\", jawabannya ada di live ini."


def synthesize(text, voice):
    exe = shutil.which("espeak-ng")
    if exe is None:
        return None
    lang = (voice or "").split("-")[0].lower()
    # The voice's language first; espeak-ng's default voice when it has no such language.
    attempts = ([[exe, "--stdout", "-v", lang, text]] if lang else []) + [[exe, "--stdout", text]]
    for args in attempts:
        done = subprocess.run(args, capture_output=True, timeout=60)
        if done.returncode == 0 and done.stdout:
            return done.stdout
    return b""


# ----- HTTP -----

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        print("%s %s" % (self.address_string(), fmt % args), flush=True)

    def reply(self, status, body=None, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def raw_body(self):
        # .NET sends JSON bodies chunked, without a Content-Length.
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def body(self):
        raw = self.raw_body()
        if not raw:
            return {}
        try:
            data = json.loads(raw)
        except ValueError:
            return None
        return data if isinstance(data, dict) else None

    def do_GET(self):
        url = urlsplit(self.path)
        path, query = url.path, parse_qs(url.query)
        if path == "/chat/ws" and self.headers.get("Upgrade", "").lower() == "websocket":
            return self.websocket()
        route = GET_ROUTES.get(path)
        if route is not None:
            return route(self, query)
        if path.startswith("/analytics/export/"):
            return self.export(path.rsplit("/", 1)[1])
        self.reply(404, {"detail": "Not Found"})

    def do_POST(self):
        path = urlsplit(self.path).path
        data = self.body()
        if data is None:
            return self.reply(400, {"detail": "JSON object expected"})
        route = POST_ROUTES.get(path)
        if route is not None:
            return route(self, data)
        parts = path.strip("/").split("/")
        if len(parts) == 3 and parts[0] == "ai-queue" and parts[2] in ("process", "skip"):
            return self.queue_action(parts[1], parts[2])
        if len(parts) in (2, 3) and parts[0] == "accounts":
            return self.account_action(parts[1], parts[2] if len(parts) == 3 else "update", data)
        self.reply(404, {"detail": "Not Found"})

    # --- WebSocket ---
    def websocket(self):
        key = self.headers.get("Sec-WebSocket-Key", "")
        accept = base64.b64encode(hashlib.sha1((key + WS_GUID).encode()).digest()).decode()
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        self.wfile.flush()
        client = (self.connection, threading.Lock())
        with lock:
            clients.append(client)
        try:
            while True:
                opcode, payload = ws_read_frame(self.rfile)
                if opcode == 0x8:
                    with client[1]:
                        self.connection.sendall(ws_frame(0x8, payload[:2]))
                    break
                if opcode == 0x9:
                    with client[1]:
                        self.connection.sendall(ws_frame(0xA, payload))
        except (ConnectionError, OSError):
            pass
        finally:
            with lock:
                if client in clients:
                    clients.remove(client)
            self.close_connection = True

    # --- AI queue ---
    def queue_pending(self, _query):
        with lock:
            self.reply(200, {"items": list(state["queue"]), "total": len(state["queue"])})

    def queue_action(self, item_id, action):
        with lock:
            item = next((i for i in state["queue"] if i["id"] == item_id), None)
            if item is None:
                return self.reply(404, {"detail": "Queue item not found"})
            state["queue"].remove(item)
        if action == "skip":
            return self.reply(200, {"status": "skipped"})
        text = ai_reply_for(item)
        send_event({"type": "ai_reply", "reply_to": item["username"], "text": text})
        self.reply(200, {"status": "processed", "reply": {"text": text}})

    # --- accounts ---
    def accounts_list(self, _query):
        with lock:
            self.reply(200, list(state["accounts"].values()))

    def accounts_selected(self, _query):
        with lock:
            self.reply(200, {"account_id": state["selected"]})

    def account_add(self, data):
        username = str(data.get("tiktok_username") or "").strip()
        if not username:
            return self.reply(400, {"detail": "tiktok_username is required"})
        with lock:
            account_id = str(data.get("account_id") or "").strip() or f"acc-{len(state['accounts']) + 1}"
            account = {"id": account_id, "username": username, "status": "active"}
            state["accounts"][account_id] = account
            self.reply(200, account)

    def account_action(self, account_id, action, data):
        with lock:
            account = state["accounts"].get(account_id)
            if account is None or action not in ("select", "delete", "update"):
                return self.reply(404, {"detail": "Account not found"})
            if action == "select":
                state["selected"] = account_id
                return self.reply(200, account)
            if action == "delete":
                del state["accounts"][account_id]
                if state["selected"] == account_id:
                    state["selected"] = None
                return self.reply(200, {"deleted": account_id})
            username = str(data.get("tiktok_username") or "").strip()
            if username:
                account["username"] = username
            if data.get("status"):
                account["status"] = str(data["status"])
            self.reply(200, account)

    # --- analytics ---
    def analytics_stats(self, _query):
        self.reply(200, stats())

    def export(self, fmt):
        figures = stats()
        if fmt == "json":
            return self.reply(200, json.dumps(figures, indent=2).encode("utf-8"))
        if fmt == "csv":
            out = io.StringIO()
            writer = csv.writer(out)
            writer.writerow(["metric", "value"])
            writer.writerows(figures.items())
            return self.reply(200, out.getvalue().encode("utf-8"), "text/csv")
        if fmt in ("xlsx", "pdf"):
            return self.reply(200, {"status": "blocked",
                                    "message": f"Export {fmt.upper()} butuh paket berbayar; lisensi belum aktif"})
        self.reply(404, {"detail": "Unknown export format"})

    # --- TikTok and stream ---
    def tiktok_connect(self, data):
        unique_id = str(data.get("unique_id") or data.get("username") or "").strip().lstrip("@")
        if not unique_id:
            return self.reply(400, {"detail": "unique_id is required"})
        with lock:
            state["tiktok"] = {"status": "connecting", "unique_id": unique_id, "last_error": None}
        threading.Thread(target=finish_tiktok_connect, args=(unique_id,), daemon=True).start()
        self.reply(200, {"status": "connecting"})

    def tiktok_disconnect(self, _data):
        with lock:
            state["tiktok"] = {"status": "offline", "unique_id": state["tiktok"]["unique_id"], "last_error": None}
        send_event({"type": "user_disconnect"})
        self.reply(200, {"status": "offline"})

    def tiktok_status(self, _query):
        with lock:
            self.reply(200, {"connection": dict(state["tiktok"])})

    def metrics_today(self, _query):
        with lock:
            self.reply(200, {"total_messages": state["counts"]["chats"], "total_gifts": state["counts"]["gifts"],
                             "total_viewers": state["viewers"], "total_income": state["income"]})

    def stream_start(self, data):
        if not str(data.get("username") or "").strip():
            return self.reply(400, {"detail": "username is required"})
        with lock:
            state["stream"] = "online"
        self.reply(200, {"status": "online"})

    def stream_stop(self, _data):
        with lock:
            state["stream"] = "offline"
        self.reply(200, {"status": "offline"})

    def stream_status(self, _query):
        with lock:
            self.reply(200, {"status": state["stream"]})

    def stream_event(self, data):
        if data.get("type", "message") not in EVENT_TYPES:
            return self.reply(400, {"detail": "Unknown event type"})
        send_event(data)
        self.reply(200, {"status": "sent"})

    # --- licence stand-in: it never grants anything ---
    def license_verify(self, _data):
        self.reply(200, {"valid": False})

    def license_activate(self, _data):
        self.reply(403, {"detail": "Licence server stand-in: activation refused"})

    def trial_device(self, _data):
        self.reply(200, {"days_remaining": 0})

    # --- configuration ---
    def config_get(self, section):
        with lock:
            self.reply(200, state["config"] if section is None else state["config"][section])

    def config_set(self, section, data):
        with lock:
            if section is None:
                state["config"].update(data)
            else:
                state["config"][section] = data
            self.reply(200, state["config"] if section is None else data)

    # --- voice ---
    def tts(self, query):
        text = (query.get("text") or [""])[0].strip()
        if not text:
            return self.reply(400, {"detail": "text is required"})
        audio = synthesize(text, (query.get("voice") or [""])[0])
        if audio is None:
            return self.reply(503, {"detail": "espeak-ng is not installed"})
        if not audio:
            return self.reply(500, {"detail": "espeak-ng failed"})
        self.reply(200, audio, "audio/wav")


GET_ROUTES = {
    "/health": lambda h, q: h.reply(200, {"status": "ok"}),
    "/ai-queue/pending": Handler.queue_pending,
    "/accounts": Handler.accounts_list,
    "/accounts/selected": Handler.accounts_selected,
    "/analytics/stats": Handler.analytics_stats,
    "/tiktok/status": Handler.tiktok_status,
    "/stream/metrics/today": Handler.metrics_today,
    "/stream/status": Handler.stream_status,
    "/config/ai": lambda h, q: h.config_get("ai"),
    "/config/voice": lambda h, q: h.config_get("voice"),
    "/config/": lambda h, q: h.config_get(None),
    "/voice/tts": Handler.tts,
}

POST_ROUTES = {
    "/accounts": Handler.account_add,
    "/tiktok/connect": Handler.tiktok_connect,
    "/tiktok/disconnect": Handler.tiktok_disconnect,
    "/stream/start": Handler.stream_start,
    "/stream/stop": Handler.stream_stop,
    "/stream/events": Handler.stream_event,
    "/license/verify": Handler.license_verify,
    "/license/activate": Handler.license_activate,
    "/trial/device": Handler.trial_device,
    "/config/ai": lambda h, d: h.config_set("ai", d),
    "/config/voice": lambda h, d: h.config_set("voice", d),
    "/config/": lambda h, d: h.config_set(None, d),
}


class Server(ThreadingHTTPServer):
    daemon_threads = True
    allow_reuse_address = True

    def server_bind(self):
        self.socket.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        super().server_bind()


if __name__ == "__main__":
    threading.Thread(target=simulation_loop, daemon=True).start()
    server = Server((HOST, PORT), Handler)
    print(f"Backend stand-in listening on http://{HOST}:{PORT}", flush=True)
    server.serve_forever()
