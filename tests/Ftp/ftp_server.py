"""FTP server (pyftpdlib) and HTTP CONNECT proxy on 127.0.0.1 for the FTP tests.

Run with Debian's /usr/bin/python3:
    ftp_server.py ROOT [--proxy]
It serves ROOT to the user "test" (password "secret") on a free port, prints
"ftp PORT" (and "proxy PORT" with --proxy), then "ready", and stops when its
standard input is closed. Whatever the tests need beyond pyftpdlib goes into
TestHandler (or a subclass chosen by a new option).
"""

import fnmatch
import glob
import logging
import os
import select
import socket
import sys
import threading

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.filesystems import FilesystemError
from pyftpdlib.handlers import BufferedIteratorProducer, FTPHandler, _strerror
from pyftpdlib.servers import FTPServer

USER = "test"
PASSWORD = "secret"


class TestHandler(FTPHandler):

    def ftp_LIST(self, path):
        # LIST with a wildcard in its last part ("LIST sub/*.txt"), which pyftpdlib refuses.
        basedir, pattern = os.path.split(path)
        if not glob.has_magic(pattern):
            return FTPHandler.ftp_LIST(self, path)
        try:
            names = self.run_as_current_user(self.fs.listdir, basedir)
            iterator = self.fs.format_list(basedir, sorted(fnmatch.filter(names, pattern)))
        except (OSError, FilesystemError) as err:
            self.respond('550 %s.' % _strerror(err))
            return None
        self.push_dtp_data(BufferedIteratorProducer(iterator), isproducer=True, cmd="LIST")
        return path


def make_server(root, handler=TestHandler):
    authorizer = DummyAuthorizer()
    authorizer.add_user(USER, PASSWORD, root, perm="elradfmwMT")
    handler.authorizer = authorizer
    handler.permit_foreign_addresses = True
    server = FTPServer(("127.0.0.1", 0), handler)
    return server, server.socket.getsockname()[1]


def relay(a, b):
    try:
        while True:
            ready, _, _ = select.select([a, b], [], [])
            for s in ready:
                data = s.recv(65536)
                if not data:
                    return
                (b if s is a else a).sendall(data)
    except OSError:
        pass
    finally:
        a.close()
        b.close()


def proxy_client(conn):
    request = b""
    while b"\r\n\r\n" not in request:
        data = conn.recv(4096)
        if not data:
            conn.close()
            return
        request += data
    line = request.split(b"\r\n", 1)[0].decode("ascii").split()
    if len(line) < 2 or line[0] != "CONNECT":
        conn.sendall(b"HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n")
        conn.close()
        return
    host, port = line[1].rsplit(":", 1)
    try:
        upstream = socket.create_connection((host, int(port)))
    except OSError:
        conn.sendall(b"HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n")
        conn.close()
        return
    conn.sendall(b"HTTP/1.1 200 Connection established\r\n\r\n")
    relay(conn, upstream)


def start_proxy():
    listener = socket.socket()
    listener.bind(("127.0.0.1", 0))
    listener.listen(16)

    def accept():
        while True:
            conn, _ = listener.accept()
            threading.Thread(target=proxy_client, args=(conn,), daemon=True).start()

    threading.Thread(target=accept, daemon=True).start()
    return listener.getsockname()[1]


def main(args):
    logging.basicConfig(level=logging.WARNING)
    server, port = make_server(args[0])
    print("ftp", port)
    if "--proxy" in args[1:]:
        print("proxy", start_proxy())
    print("ready", flush=True)
    threading.Thread(target=server.serve_forever, kwargs={"handle_exit": False}, daemon=True).start()
    sys.stdin.read()
    os._exit(0)


if __name__ == "__main__":
    main(sys.argv[1:])
