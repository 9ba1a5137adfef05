#!/usr/bin/env python3
"""Stand-in for the APEX Start Light (a USB-serial ESP32 CDC device), which is not on these machines.

Opens a pseudo-terminal, links its slave at the path given (default /dev/ttyACM0, where the
plug-in's auto-detect finds it), answers each APEX:PING line with APEX:PONG and prints every
other line it receives, one a line. The link is removed when it ends.
Run it with: python3 stubs/device/apex_light.py [path]
"""
import os
import select
import signal
import sys
import tty


def main():
    path = sys.argv[1] if len(sys.argv) > 1 else '/dev/ttyACM0'
    master, slave = os.openpty()
    # The slave stays open here too, so the master does not read EIO while the plug-in has the
    # port closed; raw mode keeps the pty from echoing or translating line ends.
    tty.setraw(slave)
    if os.path.islink(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print('listening on ' + path, file=sys.stderr, flush=True)
    pending = b''
    try:
        while True:
            select.select([master], [], [])
            pending += os.read(master, 4096)
            while b'\n' in pending:
                line, pending = pending.split(b'\n', 1)
                text = line.decode('ascii', 'replace').strip()
                if text == 'APEX:PING':
                    os.write(master, b'APEX:PONG\n')
                elif text:
                    print(text, flush=True)
    except KeyboardInterrupt:
        pass
    finally:
        if os.path.islink(path):
            os.remove(path)


if __name__ == '__main__':
    main()
