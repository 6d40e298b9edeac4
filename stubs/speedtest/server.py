#!/usr/bin/env python3
"""Stand-in for the two outside speed-test servers that TestarUploadInternet and
TestarDownloadInternet use. The program reaches it as an HTTP proxy (http_proxy=http://127.0.0.1:PORT),
so the URLs in the code stay as they are: a POST to .../upload.aspx reads the whole body and answers
200, and a GET of .../<N>MB.zip sends N MB."""
import argparse
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MEGABYTE = 1024 * 1024


class SpeedTest(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self, status, length):
        self.send_response(status)
        self.send_header('Content-Length', str(length))
        self.end_headers()

    def do_POST(self):
        remaining = int(self.headers.get('Content-Length', 0))
        while remaining > 0:
            remaining -= len(self.rfile.read(min(remaining, MEGABYTE)))
        if self.path.split('?')[0].endswith('/upload.aspx'):
            self.answer(200, 2)
            self.wfile.write(b'OK')
        else:
            self.answer(404, 0)

    def do_GET(self):
        size = re.search(r'/(\d+)MB\.zip$', self.path.split('?')[0])
        if not size:
            return self.answer(404, 0)
        self.answer(200, int(size.group(1)) * MEGABYTE)
        block = bytes(MEGABYTE)
        for _ in range(int(size.group(1))):
            self.wfile.write(block)


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8085)
    port = parser.parse_args().port
    with ThreadingHTTPServer(('127.0.0.1', port), SpeedTest) as server:
        print(f'Speed-test stand-in on 127.0.0.1:{port}', flush=True)
        server.serve_forever()
