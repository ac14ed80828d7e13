#!/usr/bin/env python3
"""Stand-in for the calendar server cal.syoboi.jp, for running the program on this machine.

The hosts line `127.0.0.1 cal.syoboi.jp` points the program here.
- HTTP on 127.0.0.1:80, GET /cal_chk.php: the schedule page built from the data file named on
  the command line (see schedule.txt), with Last-Modified and 304 for If-Modified-Since.
- TCP on 127.0.0.1:8004: alert lines `serial,yyyyMMddHHmmss,type=T&message=M&link=L` CRLF to
  every connected client. Lines typed on standard input send them:
      msg TEXT [LINK]
      update TEXT
  and a change of the data file sends an `update` by itself.

Usage: python3 calserver.py schedule.txt
"""
import datetime
import email.utils
import http.server
import os
import signal
import socket
import sys
import threading
import time
import urllib.parse
from xml.sax.saxutils import quoteattr

COLUMNS = ["PID", "TID", "StTime", "EdTime", "ChName", "Count", "StOffset", "SubTitle", "Title", "ProgComment"]


def log(text):
    print(text, file=sys.stderr, flush=True)


def read_schedule(path, now):
    """Returns (SPNAME, url, rows) from the data file; times like +30 are minutes from now."""
    spname, url, header, rows = "", "", None, []
    with open(path, encoding="utf-8") as f:
        for line in f:
            line = line.rstrip("\r\n")
            if not line.strip() or line.startswith("#"):
                continue
            fields = line.split("\t")
            if fields[0] == "SPNAME":
                spname = fields[1]
            elif fields[0] == "url":
                url = fields[1]
            elif fields[0] == "PID":
                header = fields
            else:
                row = dict(zip(header, fields + [""] * (len(header) - len(fields))))
                for key in ("StTime", "EdTime"):
                    value = row[key]
                    if value[:1] in "+-":
                        start = now.replace(second=0, microsecond=0)
                        value = (start + datetime.timedelta(minutes=int(value))).strftime("%Y%m%d%H%M%S")
                    row[key] = value
                rows.append(row)
    return spname, url, rows


def make_page(path):
    spname, url, rows = read_schedule(path, datetime.datetime.now())
    lines = ['<?xml version="1.0" encoding="UTF-8"?>',
             "<syobocal SPNAME=%s url=%s>" % (quoteattr(spname), quoteattr(url))]
    for row in rows:
        attrs = " ".join("%s=%s" % (key, quoteattr(row.get(key, ""))) for key in COLUMNS)
        lines.append("<ProgItem %s/>" % attrs)
    lines.append("</syobocal>")
    return ("\n".join(lines) + "\n").encode("utf-8")


class CalHandler(http.server.BaseHTTPRequestHandler):
    data_file = None

    def do_GET(self):
        parts = urllib.parse.urlsplit(self.path)
        usr = urllib.parse.parse_qs(parts.query).get("usr", [""])[0]
        if parts.path != "/cal_chk.php":
            self.send_error(404)
            log("GET %s usr=%s -> 404" % (self.path, usr))
            return
        modified = int(os.path.getmtime(self.data_file))
        since = self.headers.get("If-Modified-Since")
        if since:
            try:
                if email.utils.parsedate_to_datetime(since).timestamp() >= modified:
                    self.send_response(304)
                    self.end_headers()
                    log("GET %s usr=%s -> 304" % (self.path, usr))
                    return
            except (TypeError, ValueError):
                pass
        body = make_page(self.data_file)
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=UTF-8")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Last-Modified", email.utils.formatdate(modified, usegmt=True))
        self.end_headers()
        self.wfile.write(body)
        log("GET %s usr=%s -> 200" % (self.path, usr))

    def log_message(self, format, *args):
        pass


class AlertServer:
    def __init__(self, port):
        self.clients = []
        self.serial = 0
        self.lock = threading.Lock()
        self.listener = socket.create_server(("127.0.0.1", port))
        threading.Thread(target=self.accept_loop, daemon=True).start()
        threading.Thread(target=self.keep_alive, daemon=True).start()

    def accept_loop(self):
        while True:
            conn, addr = self.listener.accept()
            with self.lock:
                self.clients.append(conn)
            log("alert client connected from %s:%d" % addr)

    def keep_alive(self):
        """The client drops a connection that has been quiet for 90 s, so a line goes out every 60 s."""
        while True:
            time.sleep(60)
            with self.lock:
                self.write("0,%s,type=keepalive\r\n" % datetime.datetime.now().strftime("%Y%m%d%H%M%S"))

    def send(self, type_, message, link=""):
        with self.lock:
            self.serial += 1
            line = "%d,%s,type=%s&message=%s&link=%s\r\n" % (
                self.serial, datetime.datetime.now().strftime("%Y%m%d%H%M%S"), type_,
                urllib.parse.quote(message, safe=""), urllib.parse.quote(link, safe=""))
            self.write(line)
            log("alert %s to %d client(s)" % (line.strip(), len(self.clients)))

    def write(self, line):
        for conn in list(self.clients):
            try:
                conn.sendall(line.encode("ascii"))
            except OSError:
                self.clients.remove(conn)
                conn.close()


def watch(path, alerts):
    modified = os.path.getmtime(path)
    while True:
        time.sleep(1)
        now = os.path.getmtime(path)
        if now != modified:
            modified = now
            alerts.send("update", "番組データが更新されました")


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: calserver.py SCHEDULE_FILE")
    CalHandler.data_file = sys.argv[1]
    httpd = http.server.ThreadingHTTPServer(("127.0.0.1", 80), CalHandler)
    threading.Thread(target=httpd.serve_forever, daemon=True).start()
    alerts = AlertServer(8004)
    threading.Thread(target=watch, args=(sys.argv[1], alerts), daemon=True).start()
    # the start command ends this server with SIGTERM when the program exits
    signal.signal(signal.SIGTERM, lambda signum, frame: os._exit(0))
    log("serving %s on 127.0.0.1:80 and alerts on 127.0.0.1:8004" % sys.argv[1])

    for line in sys.stdin:
        words = line.split()
        if len(words) >= 2 and words[0] == "msg":
            link = words.pop() if len(words) > 2 and "://" in words[-1] else ""
            alerts.send("msg", " ".join(words[1:]), link)
        elif len(words) >= 2 and words[0] == "update":
            alerts.send("update", " ".join(words[1:]))
        elif words:
            log("type: msg TEXT [LINK] | update TEXT")
    threading.Event().wait()


if __name__ == "__main__":
    main()
