#!/usr/bin/env python3
"""Stand-in for the PIC16F1 serial bootloader (a device, not rebuilt here).

python3 stubs/bootloader.py [PORT]   (default /dev/ttyUSB0)

Opens a pseudo-terminal, links PORT to it and prints "ready". Each frame that
EzFlash sends (3 address bytes, high first, a count byte, that many data bytes,
a checksum byte making the frame sum to 0 mod 256) is printed as
"AAAAAA: XX XX ..." and answered "K"; a bad checksum is answered "N".
Ends on Ctrl+C or SIGTERM, removing the link.
"""
import os
import pty
import signal
import sys
import tty


def main():
    port = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyUSB0"
    master, slave = pty.openpty()
    tty.setraw(slave)  # kept open, so that EzFlash closing the port is no error
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(0))
    print("ready", flush=True)
    data = b""
    try:
        while True:
            data += os.read(master, 4096)
            while len(data) >= 5 and len(data) >= data[3] + 5:
                size = data[3] + 5
                frame, data = data[:size], data[size:]
                if sum(frame) % 256 != 0:
                    os.write(master, b"N")
                    continue
                address = frame[0] << 16 | frame[1] << 8 | frame[2]
                print("%06X: %s" % (address, " ".join("%02X" % b for b in frame[4:-1])), flush=True)
                os.write(master, b"K")
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(port)


if __name__ == "__main__":
    main()
