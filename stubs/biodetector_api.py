"""Stand-in for the instrument data service (biodetector_api.py) that the status window starts
and asks. Python 3 standard library only; it is not the real service.

Usage: python3 biodetector_api.py --data DIR --log FILE

Reads DIR/api_config.json: port (default 8809), auto_update (default true), instrument_dir (folder
of the instrument's records, counted as stats) and update_dir (folder holding newer versions, one
entry per version such as 1.1.0.zip). Serves on 127.0.0.1 only.

Local API for the window (needs header X-Instr-Local: 1):
  GET  /api/v1/local/info          state for the window
  POST /api/v1/local/new-code      makes a new 4-digit connection code
  POST /api/v1/local/check-update  looks for a newer version in update_dir
Tablet API: GET /api/v1/records with header X-Instr-Code: CODE lists the records and records the
client; five wrong codes lock that address for 10 minutes.
"""
import argparse
import datetime
import fcntl
import ipaddress
import json
import logging
import os
import random
import socket
import struct
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = "1.0.0"
LOCK_AFTER = 5
LOCK_SECONDS = 600


def now_iso():
    return datetime.datetime.now().replace(microsecond=0).isoformat()


def lan_ips():
    """IPv4 LAN addresses of this machine's interfaces (loopback and link-local left out)."""
    found = []
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    try:
        for _, name in socket.if_nameindex():
            try:
                raw = fcntl.ioctl(s.fileno(), 0x8915, struct.pack("256s", name[:15].encode()))  # SIOCGIFADDR
            except OSError:
                continue
            ip = ipaddress.IPv4Address(raw[20:24])
            if ip.is_private and not ip.is_loopback and not ip.is_link_local and str(ip) not in found:
                found.append(str(ip))
    finally:
        s.close()
    return found


def version_key(v):
    return tuple(int(p) if p.isdigit() else 0 for p in v.split("."))


class Service:
    def __init__(self, data_dir):
        self.data_dir = data_dir
        self.cfg_path = os.path.join(data_dir, "api_config.json")
        cfg = {}
        try:
            with open(self.cfg_path, encoding="utf-8") as f:
                cfg = json.load(f)
        except (OSError, ValueError) as e:
            logging.warning("config %s not read: %s", self.cfg_path, e)
        self.port = int(cfg.get("port", 8809))
        # Relative folder names are taken inside the data folder.
        self.instrument_dir = os.path.join(data_dir, cfg["instrument_dir"]) if cfg.get("instrument_dir") else ""
        self.update_dir = os.path.join(data_dir, cfg["update_dir"]) if cfg.get("update_dir") else ""
        self.lock = threading.Lock()
        self.code = self.make_code()
        self.clients = {}   # ip -> time of last good request
        self.wrong = {}     # ip -> wrong codes in a row
        self.locked = {}    # ip -> locked until
        self.update = {"state": "idle" if cfg.get("auto_update", True) else "off",
                       "latest": "", "doneAt": "", "checkedAt": "", "error": ""}

    @staticmethod
    def make_code():
        return "%04d" % random.randint(0, 9999)

    def new_code(self):
        with self.lock:
            old = self.code
            while self.code == old:
                self.code = self.make_code()
        logging.info("new connection code made")

    def records(self):
        return sorted(os.listdir(self.instrument_dir))

    def device_and_stats(self, info):
        dev = {"brand": "莫廷", "type": "生物测量仪", "ready": False, "reason": ""}
        info["db"] = self.instrument_dir
        if not self.instrument_dir:
            dev["reason"] = "配置里没有填仪器数据目录 instrument_dir"
        elif not os.path.isdir(self.instrument_dir):
            dev["reason"] = "没找到仪器数据目录"
        else:
            dev["ready"] = True
            try:
                names = self.records()
                times = [os.path.getmtime(os.path.join(self.instrument_dir, n)) for n in names]
                last = datetime.datetime.fromtimestamp(max(times)).replace(microsecond=0).isoformat() if times else ""
                info["stats"] = {"records": len(names), "lastUpdated": last}
            except OSError as e:
                info["statsError"] = str(e)
        info["devices"] = [dev]

    def info(self):
        t = datetime.datetime.now()
        with self.lock:
            info = {"port": self.port, "name": socket.gethostname(), "ips": lan_ips(), "code": self.code,
                    "clients": [{"ip": ip, "ago": int((t - at).total_seconds())}
                                for ip, at in sorted(self.clients.items(), key=lambda x: x[1], reverse=True)],
                    "locked": [{"ip": ip} for ip, until in self.locked.items() if until > t],
                    "version": VERSION, "update": dict(self.update)}
        self.device_and_stats(info)
        return info

    def check_update(self):
        with self.lock:
            if self.update["state"] in ("checking", "downloading", "installing"):
                return {"ok": False, "error": "正在检查或安装更新"}
            self.update["state"] = "checking"
        threading.Timer(1.0, self.finish_check).start()
        return {"ok": True, "error": ""}

    def finish_check(self):
        up = {"checkedAt": now_iso(), "error": "", "latest": ""}
        try:
            if not self.update_dir:
                up.update(state="failed", error="配置里没有填更新目录 update_dir")
            else:
                found = [n if os.path.isdir(os.path.join(self.update_dir, n)) else os.path.splitext(n)[0]
                         for n in os.listdir(self.update_dir)]
                newest = max(found, key=version_key, default=VERSION)
                if version_key(newest) > version_key(VERSION):
                    up.update(state="waiting", latest=newest)
                else:
                    up.update(state="latest", latest=VERSION)
        except OSError as e:
            up.update(state="failed", error="读不了更新目录：" + str(e))
        with self.lock:
            self.update.update(up)
        logging.info("update check: %s %s", up["state"], up["latest"] or up["error"])

    def tablet(self, ip, code):
        """Returns (status, body) for a tablet request that presents a connection code."""
        t = datetime.datetime.now()
        with self.lock:
            if self.locked.get(ip, t) > t:
                return 429, {"error": "连接码输错太多，请 10 分钟后再试"}
            if code != self.code:
                self.wrong[ip] = self.wrong.get(ip, 0) + 1
                if self.wrong[ip] >= LOCK_AFTER:
                    self.locked[ip] = t + datetime.timedelta(seconds=LOCK_SECONDS)
                    self.wrong[ip] = 0
                    logging.warning("%s locked for wrong codes", ip)
                return 403, {"error": "连接码不对"}
            self.wrong.pop(ip, None)
            self.clients[ip] = t
        try:
            return 200, {"records": self.records()}
        except OSError as e:
            return 500, {"error": str(e)}


class Handler(BaseHTTPRequestHandler):
    service = None

    def send_json(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def local(self):
        if self.headers.get("X-Instr-Local") != "1":
            self.send_json(403, {"error": "only for the local window"})
            return False
        return True

    def do_GET(self):
        if self.path == "/api/v1/local/info":
            if self.local():
                self.send_json(200, self.service.info())
        elif self.path == "/api/v1/records":
            self.send_json(*self.service.tablet(self.client_address[0], self.headers.get("X-Instr-Code", "")))
        else:
            self.send_json(404, {"error": "not found"})

    def do_POST(self):
        if self.path == "/api/v1/local/new-code":
            if self.local():
                self.service.new_code()
                self.send_json(200, {"ok": True})
        elif self.path == "/api/v1/local/check-update":
            if self.local():
                self.send_json(200, self.service.check_update())
        else:
            self.send_json(404, {"error": "not found"})

    def log_message(self, fmt, *args):
        logging.info("%s %s", self.client_address[0], fmt % args)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--data", required=True)
    ap.add_argument("--log", required=True)
    a = ap.parse_args()
    data_dir = a.data.replace("\\", "/")
    log_file = a.log.replace("\\", "/")
    os.makedirs(os.path.dirname(log_file) or ".", exist_ok=True)
    logging.basicConfig(filename=log_file, level=logging.INFO, format="%(asctime)s %(levelname)s %(message)s")
    Handler.service = Service(data_dir)
    server = ThreadingHTTPServer(("127.0.0.1", Handler.service.port), Handler)
    logging.info("serving %s on 127.0.0.1:%d", data_dir, Handler.service.port)
    server.serve_forever()


if __name__ == "__main__":
    main()
