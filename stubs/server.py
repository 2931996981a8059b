#!/usr/bin/env python3
"""Stand-in for QuickClipboard's update server and app-message server.

The real servers are not known, so the program's App.config points at this one on
127.0.0.1. It serves whatever files are placed in FOLDER (update.json and the new
program for an update; message.json and its image for a message) and appends every
POSTed event (the message views and clicks) as one line to FOLDER/events.log.
A file that is not there answers 404, which the program reads as "no message".

Usage: python3 stubs/server.py FOLDER [CONFIG]
CONFIG is the App.config (or QuickClipboard.exe.config) whose UpdateManifestUrl names
the port; it defaults to App.config beside this folder's parent (the repository root).
"""

import datetime
import functools
import http.server
import os
import sys
import urllib.parse
import xml.etree.ElementTree as ElementTree


def configured_port(config_path):
    settings = {}
    for element in ElementTree.parse(config_path).getroot().iter("add"):
        settings[element.get("key")] = element.get("value") or ""
    for key in ("UpdateManifestUrl", "AppMessageUrl", "AppMessageEventsUrl"):
        port = urllib.parse.urlsplit(settings.get(key, "")).port
        if port:
            return port
    raise SystemExit("no server address with a port in " + config_path)


class Handler(http.server.SimpleHTTPRequestHandler):
    def end_headers(self):
        # The program must see a removed or replaced file at once.
        self.send_header("Cache-Control", "no-store")
        super().end_headers()

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace").replace("\n", " ")
        line = "{0} {1} {2}\n".format(datetime.datetime.now().isoformat(timespec="seconds"), self.path, body)
        with open(os.path.join(self.directory, "events.log"), "a", encoding="utf-8") as log:
            log.write(line)
        self.send_response(204)
        self.end_headers()


def main():
    if len(sys.argv) not in (2, 3):
        raise SystemExit(__doc__)
    folder = os.path.abspath(sys.argv[1])
    config = sys.argv[2] if len(sys.argv) == 3 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "App.config")
    os.makedirs(folder, exist_ok=True)
    port = configured_port(config)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
    print("serving {0} on http://127.0.0.1:{1}/".format(folder, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
