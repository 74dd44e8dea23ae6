#!/usr/bin/env python3
"""Stand-in for the Bluetooth serial adapter, a device that is not on this machine.

It opens a pseudo-terminal pair, links the slave at LINK, registers LINK as a serial port in the
Mono registry folder that --registry names, and answers the settings form's command protocol.
Its stored settings live in LINK.json, as the adapter keeps them in its memory; every command and
every change is logged to LINK.log.

Usage: adapter.py LINK --registry DIR [--firmware 4.77|6.15] [--dip4] [--cable] [--baud N]
                  [--reject CMD]
  --cable  plays a cable link: it answers only while the line speed is its UART's speed.
  --baud   the UART speed it starts with when it has no stored settings yet.
  --reject answers "?" to the command CMD (GQ, say), as a firmware that lacks it would.
"""
import argparse
import json
import os
import select
import signal
import termios
import tty

SPEEDS = {1200: "1200", 2400: "2400", 4800: "4800", 9600: "9600", 19200: "19.2",
          28800: "28.8", 38400: "38.4", 57600: "57.6", 115200: "115K", 230400: "230K"}
SU_SPEEDS = {str(b)[:2]: b for b in SPEEDS}
LINE_SPEEDS = {getattr(termios, "B%d" % s): s for s in SPEEDS if hasattr(termios, "B%d" % s)}
PARITY = {"N": "None", "E": "Even", "O": "Odd "}
MODES = {"0": "Slav", "3": "Auto", "6": "Pair"}


class Adapter:
    def __init__(self, args):
        self.args = args
        self.path = args.link + ".json"
        self.log_file = open(args.link + ".log", "a")
        self.settings = {"address": "0006660A1B2C", "mode": "0", "baud": args.baud, "bits7": "0",
                         "parity": "N", "stop": 0, "remote": "", "auth": "0"}
        if os.path.exists(self.path):
            with open(self.path) as f:
                self.settings.update(json.load(f))
        self.uart = self.settings["baud"]
        self.command_mode = False

    def log(self, text):
        self.log_file.write(text + "\n")
        self.log_file.flush()

    def store(self, key, value):
        self.log("change %s: %s -> %s" % (key, self.settings[key], value))
        self.settings[key] = value
        with open(self.path, "w") as f:
            json.dump(self.settings, f)
        return "AOK"

    def answer(self, line):
        s = self.settings
        cmd, _, value = line.partition(",")
        firmware_477 = self.args.firmware == "4.77"
        if cmd == self.args.reject:
            return "?"
        if line == "V,":
            return "Ver %s stand-in adapter" % self.args.firmware
        if line == "R,1":
            self.command_mode = False
            self.uart = s["baud"]
            self.log("reboot: UART %d" % self.uart)
            return "Reboot!"
        getters = {"GB": s["address"], "GM": MODES[s["mode"]], "GU": SPEEDS[s["baud"]],
                   "GL": PARITY[s["parity"]], "GQ": "%X" % s["stop"],
                   "GR": s["remote"] or "NOT SET", "&": "1=OFF 2=OFF 3=OFF 4=%s" % ("ON" if self.args.dip4 else "OFF")}
        if firmware_477:
            getters["G7"] = s["bits7"]
        if line in getters:
            return getters[line]
        setters = {"SU": ("baud", SU_SPEEDS.get(value)),
                   "SL": ("parity", value if value in PARITY else None),
                   "SQ": ("stop", int(value) if value.isdigit() and int(value) < 65536 else None),
                   "SR": ("remote", value.upper() if len(value) == 12 and all(c in "0123456789abcdefABCDEF" for c in value) else None),
                   "SM": ("mode", value if value in MODES else None),
                   "SA": ("auth", value if value in "01234" and len(value) == 1 else None)}
        if firmware_477:
            setters["S7"] = ("bits7", value if value in ("0", "1") else None)
        if cmd in setters:
            key, parsed = setters[cmd]
            return "ERR" if parsed is None else self.store(key, parsed)
        return "?"

    def serve(self, master):
        buf = b""
        while True:
            select.select([master], [], [])
            data = os.read(master, 1024)
            speed = LINE_SPEEDS.get(termios.tcgetattr(master)[4])
            if self.args.cable and speed != self.uart:
                self.log("ignored at line speed %s (UART %d): %r" % (speed, self.uart, data))
                continue
            buf += data
            replies = []
            if b"$$$" in buf:
                buf = b""
                self.command_mode = True
                self.log("$$$: command mode")
                replies.append("CMD")
            while self.command_mode and b"\r\n" in buf:
                raw, buf = buf.split(b"\r\n", 1)
                line = raw.decode("ascii", "replace")
                reply = self.answer(line)
                self.log("%s -> %s" % (line, reply))
                replies.append(reply)
            if not self.command_mode:
                buf = buf[-2:]
            for reply in replies:
                os.write(master, (reply + "\r\n").encode("ascii"))


def register(registry, link, bluetooth):
    folder = os.path.join(registry, "LocalMachine", "hardware", "devicemap", "serialcomm")
    os.makedirs(folder, exist_ok=True)
    name = "\\Device\\BthModem0" if bluetooth else "\\Device\\Serial0"
    with open(os.path.join(folder, "values.xml"), "w") as f:
        f.write('<values>\n<value name="%s" type="string">%s</value>\n</values>\n' % (name, link))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("link")
    parser.add_argument("--registry", required=True)
    parser.add_argument("--firmware", choices=["4.77", "6.15"], default="4.77")
    parser.add_argument("--dip4", action="store_true")
    parser.add_argument("--cable", action="store_true")
    parser.add_argument("--baud", type=int, choices=sorted(SPEEDS), default=9600)
    parser.add_argument("--reject", metavar="CMD")
    args = parser.parse_args()
    link = os.path.abspath(args.link)
    args.link = link
    adapter = Adapter(args)
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    register(args.registry, link, not args.cable)
    adapter.log("start: firmware %s, %s link, UART %d" % (args.firmware, "cable" if args.cable else "Bluetooth", adapter.uart))

    def stop(*_):
        os.remove(link)
        os._exit(0)
    signal.signal(signal.SIGTERM, stop)
    adapter.serve(master)


if __name__ == "__main__":
    main()
