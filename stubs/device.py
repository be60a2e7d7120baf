#!/usr/bin/env python3
# Stand-in for the network modules that SolteRia finds and configures: Lordelin devices and
# Lantronix-type devices (MAC prefix 00-80-A3 or 00-20-4A). One run serves several devices:
#   device.py --lordelin MAC,IP/PREFIX,NAME,PRODUCT,PIECE
#             --lantronix MAC,IP/PREFIX,DEVICE,LOCATION[,FIRMWARE[,VERSION]]
#             [--record-dir DIR]
# Run it as root inside the device namespace "<prefix>-dev" made by stubs/netns.sh (eth0 up,
# no address); it refuses to run in a namespace whose name does not end in "-dev". Each device
# gets a macvlan interface on eth0 with its MAC and IP (so the kernel answers ARP and ping for
# it), removed on exit (SIGTERM or Ctrl+C). "ready" is printed once all devices answer; what
# they are asked is logged on standard output.
# Every device:
#   UDP 30718  00 00 00 F6 search -> F7 reply (30 bytes, MAC at 24..29); a Lordelin reply carries
#              the checksum at byte 23 and name (9..22), product (5-6) and piece (7-8) numbers.
#   UDP 69     TFTP (RFC 1350): a write request is stored as DIR/<MAC>/<file name> (DIR from
#              --record-dir, /tmp/solteria-tftp by default); a read request gets "file not found".
# Lordelin:    00 00 01 F8 01 <MAC> <IP> <mask> <checksum> -> 12-byte F8 02 reply, new address.
# Lantronix-type:
#   UDP 30718  00 00 00 F8 -> 124-byte F9 configuration frame (IP 4..7, 32 - prefix at 10,
#              gateway 16..19); the FD frame -> FB acknowledgement, then the frame's IP, mask and
#              gateway are taken. A UDP 30718 packet to its MAC for an address it lacks makes it
#              take that address (the "ARP trick").
#   TCP 9999   setup menu; 7 restores the factory defaults (location and baud rate; the IP
#              settings stay), 9 saves and closes, 8 closes without saving.
#   TCP 80     GET /is.xml -> <heartbeat device=".." location=".."/>; other paths 404.
import argparse
import os
import signal
import socket
import socketserver
import struct
import subprocess
import sys
import threading
from http.server import BaseHTTPRequestHandler
from xml.sax.saxutils import quoteattr

PORT = 30718
LANTRONIX_PREFIXES = (b"\x00\x80\xa3", b"\x00\x20\x4a")
LANTRONIX_DEFAULTS = {"location": "", "baudrate": 9600}


def log(text):
    sys.stdout.write(text + "\n")
    sys.stdout.flush()


def checksum(data, skip):
    """0xFF minus the sum of all bytes but data[skip], mod 256."""
    return (0xFF - sum(b for i, b in enumerate(data) if i != skip)) & 0xFF


def ip_cmd(*args):
    subprocess.run(["ip", *args], check=True)


def bound_socket(kind, ifname, port):
    """A socket on 0.0.0.0:port that only sees and sends traffic of the interface ifname."""
    s = socket.socket(socket.AF_INET, kind)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_BINDTODEVICE, ifname.encode())
    s.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
    s.bind(("", port))
    return s


class Device:
    """One device: its interface, address and the UDP 30718 and TFTP services."""

    def __init__(self, mac, address, record_dir):
        self.mac = bytes.fromhex(mac.replace("-", "").replace(":", ""))
        self.mac_text = "-".join(f"{b:02X}" for b in self.mac)
        ip, _, prefix = address.partition("/")
        self.ip, self.prefix, self.gateway = ip, int(prefix or 24), "0.0.0.0"
        self.ifname = "d" + self.mac.hex()
        self.record_dir = record_dir
        self.lock = threading.Lock()

    def start(self):
        subprocess.run(["ip", "link", "del", self.ifname], stderr=subprocess.DEVNULL)
        ip_cmd("link", "add", self.ifname, "link", "eth0", "address", self.mac_text.replace("-", ":"),
               "type", "macvlan", "mode", "bridge")
        ip_cmd("addr", "add", f"{self.ip}/{self.prefix}", "dev", self.ifname)
        ip_cmd("link", "set", self.ifname, "up")
        self.udp = bound_socket(socket.SOCK_DGRAM, self.ifname, PORT)
        self.tftp = bound_socket(socket.SOCK_DGRAM, self.ifname, 69)
        for target in (self.serve_udp, self.serve_tftp):
            threading.Thread(target=target, daemon=True).start()

    def stop(self):
        subprocess.run(["ip", "link", "del", self.ifname], stderr=subprocess.DEVNULL)

    def take_address(self, ip, prefix):
        with self.lock:
            if (ip, prefix) == (self.ip, self.prefix):
                return
            ip_cmd("-4", "addr", "flush", "dev", self.ifname)
            ip_cmd("addr", "add", f"{ip}/{prefix}", "dev", self.ifname)
            log(f"{self.mac_text}: address {self.ip}/{self.prefix} -> {ip}/{prefix}")
            self.ip, self.prefix = ip, prefix

    def serve_udp(self):
        while True:
            data, source = self.udp.recvfrom(2048)
            self.handle(data, source)

    def handle(self, data, source):
        if data[:4] == b"\x00\x00\x00\xf6":
            log(f"{self.mac_text}: search from {source[0]}:{source[1]}")
            self.udp.sendto(self.search_reply(), source)

    def serve_tftp(self):
        while True:
            data, source = self.tftp.recvfrom(2048)
            opcode = data[1] if len(data) > 1 else 0
            if opcode == 2:
                name = os.path.basename(data[2:].split(b"\x00")[0].decode("utf-8", "replace"))
                threading.Thread(target=self.receive_file, args=(name, source), daemon=True).start()
            elif opcode == 1:
                self.tftp.sendto(b"\x00\x05\x00\x01File not found\x00", source)

    def receive_file(self, name, peer):
        """RFC 1350 write, octet mode: ACK 0, then ACK each DATA block until a short one."""
        s = bound_socket(socket.SOCK_DGRAM, self.ifname, 0)
        s.settimeout(5)
        content, block, ack = bytearray(), 0, struct.pack(">HH", 4, 0)
        try:
            while True:
                for _ in range(5):
                    s.sendto(ack, peer)
                    try:
                        data, source = s.recvfrom(4 + 512)
                    except socket.timeout:
                        continue
                    if source == peer and data[:2] == b"\x00\x03":
                        break
                else:
                    log(f"{self.mac_text}: TFTP {name} abandoned after block {block}")
                    return
                number = struct.unpack(">H", data[2:4])[0]
                if number == (block + 1) % 65536:
                    block += 1
                    content += data[4:]
                    ack = struct.pack(">HH", 4, number)
                    if len(data) < 4 + 512:
                        s.sendto(ack, peer)
                        break
            folder = os.path.join(self.record_dir, self.mac_text)
            os.makedirs(folder, exist_ok=True)
            with open(os.path.join(folder, name), "wb") as f:
                f.write(content)
            log(f"{self.mac_text}: TFTP received {name} ({len(content)} bytes) -> {folder}")
        finally:
            s.close()


class LordelinDevice(Device):
    def __init__(self, spec, record_dir):
        mac, address, name, product, piece = spec.split(",")
        super().__init__(mac, address, record_dir)
        self.name, self.product, self.piece = name, int(product), int(piece)

    def search_reply(self):
        reply = bytearray(30)
        reply[3] = 0xF7
        reply[5:9] = struct.pack(">HH", self.product, self.piece)
        reply[9:23] = self.name.encode("utf-8")[:14].ljust(14, b"\x00")
        reply[24:30] = self.mac
        reply[23] = checksum(reply, 23)
        return bytes(reply)

    def handle(self, data, source):
        super().handle(data, source)
        if (len(data) >= 20 and data[:5] == b"\x00\x00\x01\xf8\x01" and data[5:11] == self.mac
                and data[19] == checksum(data[:20], 19)):
            ip = socket.inet_ntoa(data[11:15])
            prefix = bin(struct.unpack(">I", data[15:19])[0]).count("1")
            reply = bytearray(b"\x00\x00\x00\xf8\x02" + self.mac + b"\x00")
            reply[11] = checksum(reply, 11)
            self.udp.sendto(bytes(reply), source)
            self.take_address(ip, prefix)


class LantronixDevice(Device):
    def __init__(self, spec, record_dir):
        fields = spec.split(",")
        super().__init__(fields[0], fields[1], record_dir)
        if self.mac[:3] not in LANTRONIX_PREFIXES:
            sys.exit(f"{self.mac_text}: a Lantronix-type MAC starts 00-80-A3 or 00-20-4A")
        self.device, location = fields[2], fields[3]
        self.firmware = fields[4] if len(fields) > 4 else "Lantronix Universal Device Server"
        self.version = fields[5] if len(fields) > 5 else "V6.10.0.1"
        self.settings = {"location": location, "baudrate": 38400}
        self.frame = bytearray(124)

    def start(self):
        super().start()
        self.sniffer = socket.socket(socket.AF_PACKET, socket.SOCK_DGRAM, socket.htons(0x0800))
        self.sniffer.bind((self.ifname, 0x0800))
        for target in (self.watch_foreign_addresses, self.serve_telnet, self.serve_http):
            threading.Thread(target=target, daemon=True).start()

    def search_reply(self):
        reply = bytearray(30)
        reply[3] = 0xF7
        reply[24:30] = self.mac
        if reply[23] == checksum(reply, 23):
            reply[23] ^= 1
        return bytes(reply)

    def config_frame(self):
        frame = bytearray(self.frame)
        frame[0:4] = b"\x00\x00\x00\xf9"
        frame[4:8] = socket.inet_aton(self.ip)
        frame[10] = 32 - self.prefix
        frame[16:20] = socket.inet_aton(self.gateway)
        return bytes(frame)

    def handle(self, data, source):
        super().handle(data, source)
        if data[:4] == b"\x00\x00\x00\xf8" and len(data) == 4:
            log(f"{self.mac_text}: configuration query from {source[0]}")
            self.udp.sendto(self.config_frame(), source)
        elif data[:4] == b"\x00\x00\x00\xfd" and len(data) >= 124:
            self.udp.sendto(b"\x00\x00\x00\xfb" + self.mac + bytes(6), source)
            self.frame = bytearray(data)
            self.gateway = socket.inet_ntoa(data[16:20])
            self.take_address(socket.inet_ntoa(data[4:8]), 32 - data[10])

    def watch_foreign_addresses(self):
        """Takes the address of a UDP 30718 packet sent to its MAC for an address it lacks."""
        while True:
            try:
                packet, (_, _, pkttype, _, _) = self.sniffer.recvfrom(65535)
            except OSError:
                return
            if pkttype != socket.PACKET_HOST or len(packet) < 28 or packet[0] >> 4 != 4:
                continue
            header = (packet[0] & 0x0F) * 4
            source_port, port = struct.unpack(">HH", packet[header:header + 4])
            destination = socket.inet_ntoa(packet[16:20])
            if packet[9] != 17 or port != PORT or destination == self.ip or packet[16] >= 224:
                continue
            log(f"{self.mac_text}: packet for {destination}, taking that address")
            self.take_address(destination, self.prefix)
            self.handle(packet[header + 8:], (socket.inet_ntoa(packet[12:16]), source_port))

    def tcp_server(self, port, handler):
        device = self

        class Server(socketserver.ThreadingTCPServer):
            daemon_threads = True
            allow_reuse_address = True

            def server_bind(self):
                self.socket.setsockopt(socket.SOL_SOCKET, socket.SO_BINDTODEVICE,
                                       device.ifname.encode())
                super().server_bind()

        server = Server(("", port), handler)
        server.device = self
        return server

    def serve_telnet(self):
        self.tcp_server(9999, TelnetHandler).serve_forever()

    def serve_http(self):
        self.tcp_server(80, HttpHandler).serve_forever()

    def banner(self):
        return (f"\r\n*** {self.firmware} ***\r\n"
                f"MAC address {self.mac.hex().upper()}\r\n"
                f"Software version {self.version}\r\n\r\n"
                "Press Enter for Setup Mode\r\n")

    def menu(self, settings):
        mask = socket.inet_ntoa(struct.pack(">I", (0xFFFFFFFF << (32 - self.prefix)) & 0xFFFFFFFF))
        return ("\r\n*** basic parameters\r\n"
                "Hardware: Ethernet TPI\r\n"
                f"IP addr {self.ip}, gateway {self.gateway}, netmask {mask}\r\n"
                "\r\n*** Channel 1\r\n"
                f"Baudrate {settings['baudrate']}, I/F Mode 4C, Flow 00\r\n"
                "Port 10001\r\n"
                "\r\n*** Expert\r\n"
                f"Location : {settings['location']}\r\n"
                "Internal WEB port : (80)\r\n"
                "\r\nChange Setup:\r\n"
                "  0 Server\r\n"
                "  1 Channel 1\r\n"
                "  5 Expert\r\n"
                "  6 Security\r\n"
                "  7 Factory defaults\r\n"
                "  8 Exit without save\r\n"
                "  9 Save and exit            Your choice ? ")


class TelnetHandler(socketserver.BaseRequestHandler):
    """Banner and setup prompt; Enter opens the menu; changes are kept only by 9."""

    def lines(self):
        """Yields each line the client sends; CR LF, CR NUL and LF end a line once."""
        line, last = b"", b""
        while True:
            data = self.request.recv(1)
            if not data:
                return
            if data in (b"\n", b"\x00") and last == b"\r":
                last = b""
                continue
            last = data
            if data in (b"\r", b"\n"):
                yield line.decode("ascii", "replace").strip()
                line = b""
            else:
                line += data

    def handle(self):
        device = self.server.device
        self.request.settimeout(60)
        send = lambda text: self.request.sendall(text.encode("ascii", "replace"))
        log(f"{device.mac_text}: telnet from {self.client_address[0]}")
        send(device.banner())
        pending = None
        try:
            for choice in self.lines():
                if pending is None:
                    pending = dict(device.settings)
                elif choice == "7":
                    pending = dict(LANTRONIX_DEFAULTS)
                    log(f"{device.mac_text}: factory defaults restored (not saved yet)")
                elif choice == "8":
                    send("\r\nExiting without save !\r\n")
                    return
                elif choice == "9":
                    device.settings = pending
                    send("\r\nParameters stored ...\r\n")
                    log(f"{device.mac_text}: settings saved: {pending}")
                    return
                elif not choice:
                    continue
                send(device.menu(pending))
        except OSError:
            pass


class HttpHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        device = self.server.device
        if self.path != "/is.xml":
            self.send_error(404)
            return
        body = ("<?xml version=\"1.0\"?>\r\n<heartbeat device=" + quoteattr(device.device)
                + " location=" + quoteattr(device.settings["location"]) + "/>\r\n").encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_HEAD(self):
        self.send_error(404)


def main():
    parser = argparse.ArgumentParser(description="Device stand-ins for SolteRia.")
    parser.add_argument("--lordelin", action="append", default=[],
                        metavar="MAC,IP/PREFIX,NAME,PRODUCT,PIECE")
    parser.add_argument("--lantronix", action="append", default=[],
                        metavar="MAC,IP/PREFIX,DEVICE,LOCATION[,FIRMWARE[,VERSION]]")
    parser.add_argument("--record-dir", default="/tmp/solteria-tftp")
    args = parser.parse_args()
    namespace = subprocess.run(["ip", "netns", "identify"], capture_output=True, text=True).stdout
    if not namespace.strip().endswith("-dev"):
        sys.exit("device.py runs only inside the device namespace (ip netns exec <prefix>-dev ...)")

    for name, value in (("arp_ignore", "1"), ("arp_announce", "2"), ("rp_filter", "0")):
        for scope in ("all", "default"):
            with open(f"/proc/sys/net/ipv4/conf/{scope}/{name}", "w") as f:
                f.write(value)

    devices = ([LordelinDevice(spec, args.record_dir) for spec in args.lordelin]
               + [LantronixDevice(spec, args.record_dir) for spec in args.lantronix])
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        for device in devices:
            device.start()
            log(f"{device.mac_text}: {type(device).__name__[:-6]} at {device.ip}/{device.prefix}"
                f" on {device.ifname}")
        log("ready")
        signal.pause()
    except KeyboardInterrupt:
        pass
    finally:
        for device in devices:
            device.stop()


if __name__ == "__main__":
    main()
