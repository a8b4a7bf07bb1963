#!/usr/bin/env python3
"""Stand-in for the browser-side telephony SDK, which starts the program as its native messaging
host. It runs the program's start command, sends each line typed on its standard input as one
framed message (a 4-byte little-endian length, then the UTF-8 text), and prints each framed
message that the program writes as one line of JSON. When its standard input ends, it closes the
program's standard input and waits for the program to exit.

Usage: python3 stubs/sdk_client.py [start command ...]
The start command defaults to: mono src/bin/Debug/net48/talrivan.exe
"""
import os
import struct
import subprocess
import sys
import threading

PROGRAM = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "bin", "Debug", "net48", "talrivan.exe")


def send_lines(program):
    try:
        for line in sys.stdin:
            data = line.rstrip("\r\n").encode("utf-8")
            if data:
                program.stdin.write(struct.pack("<i", len(data)) + data)
                program.stdin.flush()
        program.stdin.close()
    except (BrokenPipeError, ValueError):
        pass


def main():
    program = subprocess.Popen(sys.argv[1:] or ["mono", PROGRAM], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    print(f"started, pid {program.pid}", file=sys.stderr, flush=True)
    threading.Thread(target=send_lines, args=(program,), daemon=True).start()
    while True:
        prefix = program.stdout.read(4)
        if len(prefix) < 4:
            break
        (length,) = struct.unpack("<i", prefix)
        print(program.stdout.read(length).decode("utf-8"), flush=True)
    print(f"exited with code {program.wait()}", file=sys.stderr, flush=True)


if __name__ == "__main__":
    main()
