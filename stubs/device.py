#!/usr/bin/env python3
"""Stand-in for a network device's updater service, for tries and tests: one device per process.

It serves HTTPS on <address>:443 with a self-signed certificate made at start. Its state comes from
the command line and then changes only through the requests it serves: uploaded component versions
are staged and become current at the next reboot; a reboot clears the update lock and keeps the
device silent for --reboot-time seconds.

    sudo python3 stubs/device.py 127.0.0.2 --main firmware=1.0.0,fpga=1.5.0
"""
import argparse
import os
import ssl
import subprocess
import tempfile
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.etree import ElementTree


def versions(text):
    return dict(item.split("=", 1) for item in text.split(",") if item)


parser = argparse.ArgumentParser(description="Stand-in device: serves the updater service on ADDRESS:443.")
parser.add_argument("address", help="the 127.0.0.x address to listen on")
parser.add_argument("--product", default="SAMPLE-ENC-100", help="product identifier")
parser.add_argument("--serial", default="SN0001")
parser.add_argument("--hardware-revision", default="1")
parser.add_argument("--main", type=versions, default="firmware=2.0.0,fpga=1.5.0", help="component=version,... in the main image")
parser.add_argument("--golden", type=versions, default="firmware=2.0.0,fpga=1.5.0", help="likewise, in the golden (recovery) image")
parser.add_argument("--golden-boot", action="store_true", help="booted from the golden image")
parser.add_argument("--lock", default="", help="the updater that holds the update lock")
parser.add_argument("--no-updates", action="store_true", help="remote updates are not allowed")
parser.add_argument("--api", default="1", help="the updater service's API version")
parser.add_argument("--min-api", default="1", help="the minimum updater API version it accepts")
parser.add_argument("--reboot-time", type=float, default=3, help="seconds of silence during a reboot")
args = parser.parse_args()

state_lock = threading.Lock()
images = {"main": args.main, "golden": args.golden}
staged = {"main": {}, "golden": {}}
device = {"golden_boot": args.golden_boot, "lock": args.lock, "silent_until": 0.0}


class UpdaterService(BaseHTTPRequestHandler):
    def handle(self):
        # While rebooting the device answers nothing: the connection is dropped unread.
        if time.time() >= device["silent_until"]:
            super().handle()

    def answer(self, code, element=None):
        body = ElementTree.tostring(element) if element is not None else b""
        self.send_response(code)
        self.send_header("Content-Type", "application/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        if self.path == "/updater/version":
            self.answer(200, ElementTree.Element("VersionInformation", APIVersion=args.api, MinimumVersion=args.min_api))
        elif self.path == "/updater/device":
            with state_lock:
                root = ElementTree.Element("Device", ProductIdentifier=args.product, SerialNumber=args.serial,
                                           HardwareRevision=args.hardware_revision,
                                           GoldenBoot=str(device["golden_boot"]).lower(),
                                           UpdatesAllowed=str(not args.no_updates).lower(), LockOwner=device["lock"])
                for image in ("Main", "Golden"):
                    element = ElementTree.SubElement(root, image)
                    for name, version in images[image.lower()].items():
                        ElementTree.SubElement(element, "Component", Name=name, Version=version)
            self.answer(200, root)
        else:
            self.answer(404)

    def do_POST(self):
        request = ElementTree.fromstring(self.body())
        with state_lock:
            if self.path == "/updater/lock":
                owner = request.get("Owner", "")
                if args.no_updates or not owner or device["lock"] not in ("", owner):
                    return self.answer(409)
                device["lock"] = owner
                self.answer(200)
            elif self.path == "/updater/reboot":
                for image in images:
                    images[image].update(staged[image])
                    staged[image].clear()
                device["golden_boot"] = request.get("Golden") == "true"
                device["lock"] = ""
                device["silent_until"] = time.time() + args.reboot_time
                self.answer(200)
            else:
                self.answer(404)

    def do_PUT(self):
        url = urlsplit(self.path)
        query = {key: values[0] for key, values in parse_qs(url.query).items()}
        parts = url.path.split("/")
        data = self.body()
        with state_lock:
            if len(parts) != 4 or parts[1] != "updater" or parts[2] not in images or "version" not in query:
                self.answer(404)
            elif not device["lock"] or query.get("owner") != device["lock"]:
                self.answer(403)
            else:
                self.log_message("received %s for %s %s: %d bytes", query.get("file"), parts[2], parts[3], len(data))
                staged[parts[2]][parts[3]] = query["version"]
                self.answer(200)


with tempfile.TemporaryDirectory() as folder:
    certificate, key = os.path.join(folder, "device.crt"), os.path.join(folder, "device.key")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=" + args.address,
                    "-keyout", key, "-out", certificate], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(certificate, key)
server = ThreadingHTTPServer((args.address, 443), UpdaterService)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("device %s %s listening on %s:443" % (args.product, args.serial, args.address), flush=True)
server.serve_forever()
