#!/usr/bin/env python3
"""Stand-in download mirror for the speech engine, on 127.0.0.1.

Serves, at the paths the mod asks its download addresses for, the whisper-cli.exe stand-in zipped
as whisper-bin-x64.zip and a placeholder file of 1 MB for each model (the stand-in program does not read
it), slowly enough that the download's progress shows. Usage: mirror.py [PORT] (0 or none picks a free port); it prints the address it serves.
Point the mod at it with SpeechDownloadMirror = "http://127.0.0.1:PORT" in MelonPreferences.cfg.
"""
import http.server, io, os, sys, time, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))


def program_zip():
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        z.write(os.path.join(HERE, "whisper-cli.exe"), "Release/whisper-cli.exe")
    return buf.getvalue()


FILES = {
    "/ggml-org/whisper.cpp/releases/latest/download/whisper-bin-x64.zip": program_zip(),
    "/ggerganov/whisper.cpp/resolve/main/ggml-small-q5_1.bin": b"stand-in model ggml-small\n" * 40000,
    "/ggerganov/whisper.cpp/resolve/main/ggml-base-q5_1.bin": b"stand-in model ggml-base\n" * 40000,
}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = FILES.get(self.path.split("?")[0])
        self.send_response(200 if body else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        for i in range(0, len(body or b""), 65536):  # about 640 KB/s, so the progress can be seen
            self.wfile.write(body[i:i + 65536])
            time.sleep(0.1)


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print("serving http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
