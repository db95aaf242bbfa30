"""Stand-in for the store app that starts the sensor host's store bridge and serves its named pipe. Under Mono
on Linux the pipe is the Unix socket <temp dir>/CoreFxPipe_<name>, and the bridge runs with the kernel32
stand-in (libkernel32.so beside the exe) in LD_PRELOAD.

Usage, after the build: python3 stubs/store_caller.py [request ...]   (sample sample quit when none)
Prints each frame line, then the bridge's exit code."""
import os
import secrets
import socket
import subprocess
import sys
import tempfile

EXE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "bin", "Debug", "net48", "SensorHost.exe")


def run(requests, caller_pid=None, name=None):
    """Serves the pipe, starts the bridge and sends each request; returns (frame lines, the bridge's exit code)."""
    caller_pid = caller_pid or os.getpid()
    name = name or "PiscisInspector.Sensors.v1.%d.%s" % (caller_pid, secrets.token_hex(16))
    path = os.path.join(tempfile.gettempdir(), "CoreFxPipe_" + name)
    env = dict(os.environ, LD_PRELOAD=os.path.join(os.path.dirname(EXE), "libkernel32.so"))
    frames = []
    with socket.socket(socket.AF_UNIX) as server:
        server.bind(path)
        try:
            server.listen(1)
            server.settimeout(0.2)
            bridge = subprocess.Popen(["mono", EXE, "--store-bridge", name, str(caller_pid)], env=env)
            while True:
                try:
                    connection, _ = server.accept()
                    break
                except socket.timeout:
                    if bridge.poll() is not None:
                        return frames, bridge.returncode
            connection.settimeout(30)
            with connection, connection.makefile("rb") as replies:
                for request in requests:
                    try:
                        connection.sendall(request.encode("ascii") + b"\n")
                        frame = replies.readline()
                    except OSError:
                        break
                    if not frame:
                        break
                    frames.append(frame.decode("utf-8").rstrip("\n"))
            return frames, bridge.wait(30)
        finally:
            os.unlink(path)


if __name__ == "__main__":
    lines, code = run(sys.argv[1:] or ["sample", "sample", "quit"])
    for line in lines:
        print(line)
    print(code)
