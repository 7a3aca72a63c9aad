#!/usr/bin/env python3
"""Stand-in for the licensing server (not the real one): a small loopback HTTP server for
LicenseClient.Call. It always refuses a licence (no trial, no job reservation, no recovery) and,
as billing, answers unpaid: no key, setting, date or request makes it grant anything. It listens
on the host and port of ServerUrl in src/sales.json and keeps its orders in a file under the
user's home, so a restart still knows them."""
import json, os, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
PRICE_MINOR = 299000
ORDERS = os.path.join(os.path.expanduser("~"), ".local", "share", "license-stand-in", "orders.json")

def status():
    return {"entitlement": "none", "trial_remaining": 0, "price_minor": PRICE_MINOR, "payments_enabled": True, "pending_job": None}

def orders():
    try:
        with open(ORDERS, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return []

def keep(order_id):
    kept = orders() + [order_id]
    os.makedirs(os.path.dirname(ORDERS), exist_ok=True)
    with open(ORDERS, "w", encoding="utf-8") as f:
        json.dump(kept, f)

class Refused(Exception):
    def __init__(self, error, code=403):
        super().__init__(error)
        self.code = code

def answer(action, data):
    if action == "register":
        return status()
    if action == "job-start":
        raise Refused("Лицензия не активна, пробных расшифровок не осталось.")
    if action == "job-finish":
        raise Refused("Задание не найдено.")
    if action == "recover":
        raise Refused("Код восстановления не подходит.")
    if action == "payment-create":
        if not str(data.get("email") or "").strip():
            raise Refused("Укажите email для чека.")
        order_id = uuid.uuid4().hex
        keep(order_id)
        return {"order_id": order_id, "payment_url": "https://bank.invalid/pay/" + order_id}
    if action == "payment-status":
        if data.get("order_id") not in orders():
            raise Refused("Заказ не найден.")
        return {"order_id": data["order_id"], "status": "unpaid", "license": status()}
    raise Refused("Неизвестное действие.", 400)

class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        action = parse_qs(urlparse(self.path).query).get("action", [""])[0]
        try:
            data = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            code, body = 200, {"ok": True, "data": answer(action, data)}
        except Refused as refused:
            code, body = refused.code, {"ok": False, "error": str(refused)}
        except ValueError:
            code, body = 400, {"ok": False, "error": "Неверный запрос."}
        payload = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

if __name__ == "__main__":
    with open(os.path.join(HERE, "..", "src", "sales.json"), encoding="utf-8") as f:
        url = urlparse(json.load(f)["ServerUrl"])
    server = ThreadingHTTPServer((url.hostname, url.port), Handler)
    print("listening on", url.geturl(), flush=True)
    server.serve_forever()
