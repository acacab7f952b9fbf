"""FTP server (pyftpdlib) and HTTP CONNECT proxy on 127.0.0.1 for the FTP tests.

Run with Debian's /usr/bin/python3:
    ftp_server.py ROOT [--proxy] [--tls | --implicit | --modez | --fxp]
It serves ROOT to the user "test" (password "secret") on a free port, prints
"ftp PORT" (and "proxy PORT" with --proxy), then "ready", and stops when its
standard input is closed. Whatever the tests need beyond pyftpdlib goes into
TestHandler (or a subclass chosen by a new option):
    --tls       explicit TLS (AUTH, PBSZ, PROT) with CCC, SSCN and CPSV, on a
                self-signed certificate for 127.0.0.1 made with openssl
    --implicit  the same, with TLS from the first byte (implicit FTPS)
    --modez     MODE Z: the data channel carries zlib (RFC 1950) data
    --fxp       FXP: data may come from the other server before STOR arrives
                (--tls and --implicit allow it too)
"""

import fnmatch
import glob
import logging
import os
import select
import shutil
import socket
import subprocess
import sys
import tempfile
import threading
import zlib

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.filesystems import FilesystemError
from pyftpdlib.handlers import BufferedIteratorProducer, DTPHandler, FTPHandler, _strerror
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


class FxpDTPHandler(DTPHandler):

    def readable(self):
        # Under FXP the other server may send before STOR reaches this one: leave its data
        # until the transfer starts (pyftpdlib would take it for a disconnection).
        if not self.receive and not self._initialized:
            return False
        return DTPHandler.readable(self)


class FxpHandler(TestHandler):
    """Site-to-site transfers: the data connection comes from, or goes to, another server."""

    dtp_handler = FxpDTPHandler


class ZlibProducer(object):
    """Compresses what another producer (or a block of bytes) gives."""

    def __init__(self, source):
        self.source = source
        self.compressor = zlib.compressobj()

    def more(self):
        while self.compressor is not None:
            if isinstance(self.source, bytes):
                data, self.source = self.source, b""
            else:
                data = self.source.more()
            if not data:
                data, self.compressor = self.compressor.flush(), None
                return data
            data = self.compressor.compress(data)
            if data:
                return data
        return b""


class ModeZDTPHandler(DTPHandler):

    def use_sendfile(self):
        return False if self.cmd_channel.mode_z else DTPHandler.use_sendfile(self)

    def push(self, data):
        if self.cmd_channel.mode_z:
            return DTPHandler.push_with_producer(self, ZlibProducer(data))
        return DTPHandler.push(self, data)

    def push_with_producer(self, producer):
        if self.cmd_channel.mode_z:
            producer = ZlibProducer(producer)
        return DTPHandler.push_with_producer(self, producer)

    def enable_receiving(self, type, cmd):
        DTPHandler.enable_receiving(self, type, cmd)
        if self.cmd_channel.mode_z:
            decompressor = zlib.decompressobj()
            wrapper = self._data_wrapper
            self._data_wrapper = lambda chunk: (wrapper or bytes)(decompressor.decompress(chunk))


class ModeZHandler(TestHandler):
    """MODE Z (zlib on the data channel), which pyftpdlib lacks."""

    dtp_handler = ModeZDTPHandler
    mode_z = False

    def ftp_MODE(self, line):
        if line.upper() == "Z":
            self.mode_z = True
            self.respond("200 Transfer mode set to: Z")
        else:
            self.mode_z = False
            FTPHandler.ftp_MODE(self, line)


def make_certificate():
    folder = tempfile.mkdtemp(prefix="ftpcert-")
    path = os.path.join(folder, "server.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
                    "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1",
                    "-keyout", path, "-out", path],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    return folder, path


def tls_handlers(certfile):
    from OpenSSL import SSL
    from pyftpdlib.handlers import TLS_DTPHandler, TLS_FTPHandler

    class TlsDTPHandler(TLS_DTPHandler):
        # Under SSCN ON, or on the connection a CPSV set up, this server is the TLS client.
        def secure_connection(self, ssl_context):
            TLS_DTPHandler.secure_connection(self, ssl_context)
            if isinstance(self.socket, SSL.Connection) and self.cmd_channel.data_tls_client():
                self.socket.set_connect_state()
                self._do_ssl_handshake()

        def readable(self):
            # Under FXP the two servers' TLS handshake comes before RETR and STOR: read it,
            # and leave what follows until the transfer starts (as FxpDTPHandler does).
            if self._ssl_accepting or self._ssl_want_read:
                return True
            if not self.receive and not self._initialized:
                return False
            return TLS_DTPHandler.readable(self)

    class TlsHandler(TLS_FTPHandler, TestHandler):
        """Explicit TLS, with CCC, SSCN and CPSV, which pyftpdlib lacks."""

        certfile = None
        # TLS 1.2 at most: a server that only sends on the data channel would leave TLS 1.3's
        # session tickets unread, and closing with them unread resets the connection (FXP).
        ssl_options = TLS_FTPHandler.ssl_options | SSL.OP_NO_TLSv1_3
        dtp_handler = TlsDTPHandler
        proto_cmds = TLS_FTPHandler.proto_cmds.copy()
        proto_cmds.update({
            "CCC": dict(perm=None, auth=False, arg=False, help="Syntax: CCC (clear command channel)."),
            "SSCN": dict(perm=None, auth=False, arg=None, help="Syntax: SSCN [ON|OFF]."),
            "CPSV": dict(perm=None, auth=True, arg=False, help="Syntax: CPSV (PASV, TLS client)."),
        })

        @classmethod
        def get_ssl_context(cls):
            # The server asks for a client certificate, and takes any or none.
            if cls.ssl_context is None:
                TLS_FTPHandler.get_ssl_context.__func__(cls).set_verify(SSL.VERIFY_PEER, lambda *args: True)
            return cls.ssl_context

        def __init__(self, conn, server, ioloop=None):
            TLS_FTPHandler.__init__(self, conn, server, ioloop)
            self._extra_feats = self._extra_feats + ["CCC", "SSCN", "CPSV"]
            self._sscn = False
            self._cpsv = False
            self._ccc = False

        def data_tls_client(self):
            cpsv, self._cpsv = self._cpsv, False
            return self._sscn or cpsv

        def ftp_SSCN(self, line):
            if line:
                if line.upper() not in ("ON", "OFF"):
                    self.respond("501 Syntax: SSCN [ON|OFF].")
                    return
                self._sscn = line.upper() == "ON"
            self.respond("200 SSCN:%s METHOD" % ("CLIENT" if self._sscn else "SERVER"))

        def ftp_CPSV(self, line):
            self._cpsv = True
            self.ftp_PASV(line)

        def ftp_CCC(self, line):
            if not isinstance(self.socket, SSL.Connection):
                self.respond("533 Command channel is already clear.")
                return
            # The reply and the close_notify leave in one segment, so the client finds the
            # close_notify as soon as the reply.
            connection = self.socket
            raw = connection._socket
            raw.setsockopt(socket.IPPROTO_TCP, socket.TCP_CORK, 1)
            self.respond("200 Command channel cleared.")
            try:
                connection.shutdown()
            except SSL.Error:
                pass
            raw.setsockopt(socket.IPPROTO_TCP, socket.TCP_CORK, 0)
            self.socket = raw
            self._ssl_requested = self._ssl_established = False
            self._ccc = True

        def recv(self, buffer_size):
            data = TLS_FTPHandler.recv(self, buffer_size)
            if self._ccc:
                # The client's TLS close_notify may arrive after CCC: skip TLS records.
                while len(data) >= 5 and 0x14 <= data[0] <= 0x17 and data[1] == 0x03:
                    data = data[5 + int.from_bytes(data[3:5], "big"):]
            return data

    class ImplicitTlsHandler(TlsHandler):
        """Implicit TLS: the connection is secured before the banner."""

        def handle(self):
            self.secure_connection(self.ssl_context)

        def handle_ssl_established(self):
            TlsHandler.handle(self)

        def ftp_AUTH(self, line):
            self.respond("503 Already using TLS.")

    TlsHandler.certfile = certfile
    return TlsHandler, ImplicitTlsHandler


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
                a.setsockopt(socket.IPPROTO_TCP, socket.TCP_CORK, 0)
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
    # The reply and the server's first bytes leave in one segment (relay uncorks), as they may through any proxy.
    conn.setsockopt(socket.IPPROTO_TCP, socket.TCP_CORK, 1)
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
    handler, certfolder = TestHandler, None
    if "--tls" in args[1:] or "--implicit" in args[1:]:
        certfolder, certfile = make_certificate()
        handler = tls_handlers(certfile)[1 if "--implicit" in args[1:] else 0]
    elif "--modez" in args[1:]:
        handler = ModeZHandler
    elif "--fxp" in args[1:]:
        handler = FxpHandler
    server, port = make_server(args[0], handler)
    print("ftp", port)
    if "--proxy" in args[1:]:
        print("proxy", start_proxy())
    print("ready", flush=True)
    threading.Thread(target=server.serve_forever, kwargs={"handle_exit": False}, daemon=True).start()
    sys.stdin.read()
    if certfolder:
        shutil.rmtree(certfolder, ignore_errors=True)
    os._exit(0)


if __name__ == "__main__":
    main(sys.argv[1:])
