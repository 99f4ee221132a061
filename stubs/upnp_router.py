#!/usr/bin/env python3
"""Stand-in for a home router (a UPnP Internet Gateway Device), for PrinoRel Connect.

It does the part of a router's work that UpnpPortMapping uses: it answers SSDP M-SEARCH requests
(multicast 239.255.255.250:1900) with a LOCATION, serves a device description with one
WANIPConnection service, and answers GetExternalIPAddress, AddPortMapping and DeletePortMapping
from its own table of mappings. Each change of the table is printed as a line on standard output.
Run it only inside a private network namespace (see README):

    python3 stubs/upnp_router.py --address 10.77.0.2 --external 203.0.113.10 [--http-port 49000] [--reply-delay 0.5]
"""
import argparse
import http.server
import re
import socket
import struct
import sys
import threading
import time

SERVICE = "urn:schemas-upnp-org:service:WANIPConnection:1"
DEVICE = "urn:schemas-upnp-org:device:InternetGatewayDevice:1"
ANSWERED = ("ssdp:all", "upnp:rootdevice", DEVICE, SERVICE)


def description():
    return f"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0">
  <specVersion><major>1</major><minor>0</minor></specVersion>
  <device>
    <deviceType>{DEVICE}</deviceType>
    <friendlyName>PrinoRel test router</friendlyName>
    <serviceList>
      <service>
        <serviceType>{SERVICE}</serviceType>
        <serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
        <controlURL>/ctl/IPConn</controlURL>
        <eventSubURL>/evt/IPConn</eventSubURL>
        <SCPDURL>/WANIPCn.xml</SCPDURL>
      </service>
    </serviceList>
  </device>
</root>
"""


def envelope(action, body):
    return (f'<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" '
            f's:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body>'
            f'<u:{action}Response xmlns:u="{SERVICE}">{body}</u:{action}Response></s:Body></s:Envelope>')


def argument(xml, name):
    match = re.search(rf"<(?:\w+:)?{name}>([^<]*)</(?:\w+:)?{name}>", xml)
    return match.group(1) if match else ""


class Router:
    def __init__(self, external):
        self.external = external
        self.mappings = {}
        self.lock = threading.Lock()

    def soap(self, action, xml):
        """Returns (status, body) for one SOAP action."""
        if action == "GetExternalIPAddress":
            return 200, envelope(action, f"<NewExternalIPAddress>{self.external}</NewExternalIPAddress>")
        key = (argument(xml, "NewExternalPort"), argument(xml, "NewProtocol"))
        with self.lock:
            if action == "AddPortMapping":
                self.mappings[key] = (argument(xml, "NewInternalClient"), argument(xml, "NewInternalPort"))
                print(f"added {key[1]} {key[0]} -> {self.mappings[key][0]}:{self.mappings[key][1]}", flush=True)
                return 200, envelope(action, "")
            if action == "DeletePortMapping":
                if self.mappings.pop(key, None) is None:
                    return 500, "<UPnPError><errorCode>714</errorCode><errorDescription>NoSuchEntryInArray</errorDescription></UPnPError>"
                print(f"deleted {key[1]} {key[0]}", flush=True)
                return 200, envelope(action, "")
        return 500, "<UPnPError><errorCode>401</errorCode><errorDescription>Invalid Action</errorDescription></UPnPError>"


def serve_http(router, address, port):
    class Handler(http.server.BaseHTTPRequestHandler):
        def reply(self, status, body):
            data = body.encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", 'text/xml; charset="utf-8"')
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path == "/rootDesc.xml":
                self.reply(200, description())
            else:
                self.reply(404, "")

        def do_POST(self):
            xml = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8", "replace")
            action = self.headers.get("SOAPACTION", "").strip('"').split("#")[-1]
            self.reply(*router.soap(action, xml)) if self.path == "/ctl/IPConn" else self.reply(404, "")

        def log_message(self, *args):
            pass

    server = http.server.ThreadingHTTPServer((address, port), Handler)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server.server_address[1]


def serve_ssdp(location, delay):
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
    udp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    udp.bind(("", 1900))
    udp.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, struct.pack("4s4s", socket.inet_aton("239.255.255.250"), socket.inet_aton("0.0.0.0")))
    while True:
        data, sender = udp.recvfrom(4096)
        text = data.decode("ascii", "replace")
        if not text.startswith("M-SEARCH"):
            continue
        target = next((line.split(":", 1)[1].strip() for line in text.split("\r\n") if line.upper().startswith("ST:")), "")
        if target not in ANSWERED:
            continue
        answer = (f"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nLOCATION: {location}\r\n"
                  f"SERVER: PrinoRel-test-router UPnP/1.0\r\nST: {target}\r\nUSN: uuid:prinorel-test-router::{target}\r\n\r\n")
        time.sleep(delay)
        udp.sendto(answer.encode("ascii"), sender)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--address", required=True, help="this router's address on the LAN, served in LOCATION")
    parser.add_argument("--external", required=True, help="the external address GetExternalIPAddress returns")
    parser.add_argument("--http-port", type=int, default=0)
    parser.add_argument("--reply-delay", type=float, default=0, help="seconds to wait before each SSDP answer, as a router may within MX")
    options = parser.parse_args()
    port = serve_http(Router(options.external), options.address, options.http_port)
    location = f"http://{options.address}:{port}/rootDesc.xml"
    print(f"listening {location}", flush=True)
    try:
        serve_ssdp(location, options.reply_delay)
    except KeyboardInterrupt:
        sys.exit(0)


if __name__ == "__main__":
    main()
