"""Stand-in of the DrateTra web server and the BBS server, for trying PelroRia here.

python3 server.py PORT DATA_FOLDER serves on 127.0.0.1:PORT:
  GET  /api/actDown.php?PgMode=launcherDownload&token=T  -> bytes of DATA_FOLDER/T.hd, else an empty 200
  POST /mmsv/launcher_upload_files.php (token, mmsv_files) -> appends both to DATA_FOLDER/uploads.txt, "OK"
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path != "/api/actDown.php" or query.get("PgMode") != ["launcherDownload"]:
            return self.answer(404, b"")
        token = os.path.basename(query.get("token", [""])[0])
        hd_file = os.path.join(DATA, token + ".hd")
        body = b""
        if token and os.path.isfile(hd_file):
            with open(hd_file, "rb") as f:
                body = f.read()
        self.answer(200, body)

    def do_POST(self):
        if urlsplit(self.path).path != "/mmsv/launcher_upload_files.php":
            return self.answer(404, b"")
        length = int(self.headers.get("Content-Length") or 0)
        form = parse_qs(self.rfile.read(length).decode("utf-8"))
        if "token" not in form or "mmsv_files" not in form:
            return self.answer(200, b"FAIL")
        with open(os.path.join(DATA, "uploads.txt"), "a", encoding="utf-8") as f:
            f.write(form["token"][0] + "\t" + form["mmsv_files"][0] + "\n")
        self.answer(200, b"OK")


if __name__ == "__main__":
    DATA = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
