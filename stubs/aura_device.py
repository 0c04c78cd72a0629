#!/usr/bin/env python3
# Stand-in for an AURA device on a serial port: a raw pseudo-terminal, its path printed first. It answers the firmware
# request, prints each frame received (kind, bytes in hex; see aura_native.cpp), and ends when the port is closed.
import os, sys, tty

master, port = os.openpty()
tty.setraw(port)
print(os.ttyname(port), flush=True)

def read(n):
    try: data = os.read(master, n)
    except OSError: sys.exit()  # the port was closed
    return data + read(n - len(data)) if len(data) < n else data

while True:
    kind = read(1)
    if port: os.close(port); port = None  # from now on, the program closing the port ends the stand-in
    if kind == b'?': os.write(master, b'AURA-STUB 1.0\n')
    frame = read({b'W': 3, b'P': 2, b'F': 3}.get(kind, 0))
    if kind == b'F': frame += read(frame[2])
    print(kind.decode(), frame.hex(' '), flush=True)
