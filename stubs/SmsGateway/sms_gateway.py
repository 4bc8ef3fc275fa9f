# Stands in for an outside HTTP SMS gateway (the service that 007 SMS.Provider's GenericProvider,
# NetGSM and TTMesajOTP send to): a tiny local server for runs that logs each request's method,
# path, headers and body to stdout and answers each in the form its sender reads: a NetGSM-style
# request (usercode= in the query) gets a plain "00 <job id>", any other a JSON success; every
# message gets a new id. Python 3 standard library only.
# Usage: python3 sms_gateway.py [port]   (listens on 127.0.0.1, default port 5055)
import itertools
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    ids = itertools.count(1)

    def _handle(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace") if length else ""
        print(f"{self.command} {self.path}", flush=True)
        for key, value in self.headers.items():
            print(f"  {key}: {value}", flush=True)
        print(f"  body: {body}", flush=True)
        message_id = next(Handler.ids)
        netgsm = "usercode=" in self.path
        answer = (f"00 {message_id}" if netgsm else json.dumps({"status": "success", "code": "00", "message": "queued", "messageId": message_id})).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain" if netgsm else "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    do_GET = do_POST = do_PUT = _handle

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5055
    print(f"SMS gateway stand-in listening on 127.0.0.1:{port}", flush=True)
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
