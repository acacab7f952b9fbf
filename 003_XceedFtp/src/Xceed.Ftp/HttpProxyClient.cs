/*
 * Opens a tunnel through an HTTP proxy by sending a CONNECT request on an already connected socket
 * stream and reading the proxy's reply. Handshake builds the request, traces it with credentials
 * masked, and writes it. It then reads status and header lines through AsyncReceiveState until
 * HttpReply reports them complete, and reads any body up to its declared length. Bytes that arrive
 * after the reply belong to the tunneled connection and are returned to the caller. Credentials,
 * when given, go out as Basic authorization in two headers.
 */
namespace Xceed.Ftp {
    public class HttpProxyClient : ProxyClient {
        private string m_userName;
        private string m_password;
        /// <summary>
        /// Without an explicit port the proxy is assumed on 80, though a "host:port" name still
        /// overrides that in the base constructor.
        /// </summary>
        public HttpProxyClient(string hostName)
            : this(hostName, 80) {
        }
        public HttpProxyClient(string hostName, string userName, string password)
            : this(hostName, 80, userName, password) {
        }
        public HttpProxyClient(string hostName, int port)
            : base(hostName, port) {
        }
        /// <summary>
        /// Credentials need a non-empty user name and a non-null password; an empty password is
        /// allowed.
        /// </summary>
        public HttpProxyClient(string hostName, int port, string userName, string password)
            : base(hostName, port) {
            if (userName == null) {
                throw new System.ArgumentNullException("userName");
            }
            if (userName.Length == 0) {
                throw new System.ArgumentException("The userName cannot be empty.", "userName");
            }
            if (password == null) {
                throw new System.ArgumentNullException("password");
            }
            m_userName = userName;
            m_password = password;
        }
        public HttpProxyClient(System.Net.IPEndPoint address)
            : base(address) {
        }
        public HttpProxyClient(System.Net.IPEndPoint address, string userName, string password)
            : base(address) {
            if (userName == null) {
                throw new System.ArgumentNullException("userName");
            }
            if (userName.Length == 0) {
                throw new System.ArgumentException("The userName cannot be empty.", "userName");
            }
            if (password == null) {
                throw new System.ArgumentNullException("password");
            }
            m_userName = userName;
            m_password = password;
        }
        /// <summary>
        /// Groups what Handshake shares while reading the reply: the command channel used for
        /// tracing, the socket stream, the receive buffer and the reply being built.
        /// </summary>
        private class ProxyProcessingState {
            private Xceed.Ftp.Engine.FtpCommandChannel m_commandChannel;
            private HttpProxyClient.AsyncReceiveState m_asyncReceiveState;
            private System.Net.IPEndPoint m_remoteAddress;
            private HttpReply m_reply;
            private System.IO.Stream m_socketStream;
            public ProxyProcessingState(Xceed.Ftp.Engine.FtpCommandChannel commandChannel, System.IO.Stream socketStream) {
                if (commandChannel == null) {
                    throw new System.ArgumentNullException("commandChannel");
                }
                if (socketStream == null) {
                    throw new System.ArgumentNullException("socketStream");
                }
                m_commandChannel = commandChannel;
                m_socketStream = socketStream;
            }
            public HttpProxyClient.AsyncReceiveState AsyncReceiveState {
                [System.Diagnostics.DebuggerStepThrough()] get {
                    return m_asyncReceiveState;
                }
                [System.Diagnostics.DebuggerStepThrough()] set {
                    m_asyncReceiveState = value;
                }
            }
            public HttpReply Reply {
                [System.Diagnostics.DebuggerStepThrough()] get {
                    return m_reply;
                }
                [System.Diagnostics.DebuggerStepThrough()] set {
                    m_reply = value;
                }
            }
            public System.Net.IPEndPoint RemoteAddress {
                [System.Diagnostics.DebuggerStepThrough()] get {
                    return m_remoteAddress;
                }
                [System.Diagnostics.DebuggerStepThrough()] set {
                    m_remoteAddress = value;
                }
            }
            public System.IO.Stream SocketStream {
                [System.Diagnostics.DebuggerStepThrough()] get {
                    return m_socketStream;
                }
            }
            public Xceed.Ftp.Engine.FtpCommandChannel CommandChannel {
                [System.Diagnostics.DebuggerStepThrough()] get {
                    return m_commandChannel;
                }
            }
        }
        /// <summary>
        /// Holds a fixed 4096-byte read buffer and a text cache of decoded bytes not yet taken as
        /// lines.
        /// </summary>
        private class AsyncReceiveState {
            private byte[] m_buffer = new byte[4096];
            private System.Text.StringBuilder m_cache = new System.Text.StringBuilder();
            public AsyncReceiveState() {
            }
            public byte[] Buffer {
                get {
                    return m_buffer;
                }
            }
            /// <summary>
            /// Decodes the first count bytes of Buffer and appends them to the cache. A count of
            /// zero or one larger than the buffer throws. UTF-8 is used when no encoding is given.
            /// </summary>
            public void AddBuffer(int count, System.Text.Encoding encoding) {
                if (count == 0) {
                    throw new FtpInternalException("Cannot add empty buffer.");
                }
                if (count > m_buffer.Length) {
                    throw new FtpInternalException("Byte count out of range.");
                }
                if (encoding == null) {
                    encoding = System.Text.Encoding.UTF8;
                }
                m_cache.Append(encoding.GetString(m_buffer, 0, count));
            }
            /// <summary>
            /// Re-encodes everything left in the cache, or returns null when it is empty. The cache
            /// itself is not cleared.
            /// </summary>
            public byte[] GetRemainingBuffer(System.Text.Encoding encoding) {
                if (m_cache.Length == 0) {
                    return null;
                }
                if (encoding == null) {
                    encoding = System.Text.Encoding.UTF8;
                }
                return encoding.GetBytes(m_cache.ToString());
            }
            /// <summary>
            /// Returns the text before the first carriage return and removes it, together with that
            /// CR and a following LF if present. With the cache "HTTP/1.1 200 OK\r\nVia" it returns
            /// "HTTP/1.1 200 OK" and leaves "Via". Without a CR it returns null and keeps the
            /// partial line for the next read. An LF that arrives only in the next chunk stays at
            /// the start of the next line.
            /// </summary>
            public string ReadLine() {
                string content = m_cache.ToString();
                int index = content.IndexOf('\r');
                if (index == -1) {
                    return null;
                }
                try {
                    return content.Substring(0, index);
                }
                finally {
                    // Runs after the return value is computed, so the consumed line is removed
                    // whether or not an LF follows.
                    if ((content.Length > (index + 1)) && (content[index + 1] == '\n')) {
                        index++;
                    }
                    m_cache.Remove(0, index + 1);
                }
            }
        }
        /// <summary>
        /// The argument checks here, and the null check on socketStream in ProxyProcessingState,
        /// happen outside the try, so they throw as is. Every error inside the try,
        /// HttpReplyException included, comes out wrapped in FtpIOException.
        /// </summary>
        internal override byte[] Handshake(Xceed.Ftp.Engine.FtpCommandChannel commandChannel, System.IO.Stream socketStream, string hostName, int port) {
            if (commandChannel == null) {
                throw new System.ArgumentNullException("commandChannel");
            }
            if (hostName == null) {
                throw new System.ArgumentNullException("hostName");
            }
            if (hostName.Length == 0) {
                throw new System.ArgumentException("The hostName cannot be empty.", "hostName");
            }
            string request = BuildConnectCommand(hostName, port);
            using (System.IO.StringReader reader = new System.IO.StringReader(request)) {
                string temp = null;
                while ((temp = reader.ReadLine()) != null) {
                    // Prints only the header name and a mask for the two authorization lines, so
                    // the encoded credentials never reach the trace.
                    if (temp.StartsWith("Authorization:") || temp.StartsWith("Proxy-Authorization:")) {
                        commandChannel.Engine.Tracing.WriteLine(">> {0} *****", temp.Substring(0, (temp.IndexOf(':') + 1)));
                    } else {
                        commandChannel.Engine.Tracing.WriteLine(">> {0}", temp);
                    }
                }
            }
            // The request is encoded as UTF-8, so a non-ASCII host name goes out as multi-byte
            // text.
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(request);
            HttpProxyClient.ProxyProcessingState state = new HttpProxyClient.ProxyProcessingState(commandChannel, socketStream);
            try {
                state.SocketStream.Write(buffer, 0, buffer.Length);
                state.AsyncReceiveState = new HttpProxyClient.AsyncReceiveState();
                int count;
                byte[] newBuffer = null;
                string line;
                // One character a byte, so the bytes after the reply come back as they came.
                System.Text.Encoding byteEncoding = System.Text.Encoding.GetEncoding(28591);
                int readCount = 0;
                do {
                    // readCount is the number of body bytes already stored in the reply.
                    readCount = ((state.Reply == null) || (state.Reply.Content == null)) ? 0 : state.Reply.Content.Length;
                    int length = state.AsyncReceiveState.Buffer.Length;
                    // Once the headers are complete, reads are capped at the body bytes still
                    // owed, so nothing past the reply is pulled off the socket. With ContentLength
                    // 10 and 4 bytes stored, the next read asks for at most 6.
                    if ((state.Reply != null) && (state.Reply.Type != HttpReplyType.Incomplete)) {
                        length = System.Math.Min(state.Reply.ContentLength - readCount, length);
                    }
                    if (length == 0) {
                        break;
                    }
                    count = state.SocketStream.Read(state.AsyncReceiveState.Buffer, 0, length);
                    // Zero bytes means the proxy closed the connection before the reply was
                    // complete.
                    if (count == 0) {
                        throw new FtpIOException("An IO error occurred while receiving an HTTP proxy reply.");
                    }
                    if ((state.Reply == null) || (state.Reply.Type == HttpReplyType.Incomplete)) {
                        state.AsyncReceiveState.AddBuffer(count, byteEncoding);
                        while ((line = state.AsyncReceiveState.ReadLine()) != null) {
                            state.CommandChannel.Engine.Tracing.WriteLine("<< " + line);
                            if (state.Reply == null) {
                                state.Reply = new HttpReply();
                            }
                            state.Reply.AddLine(line);
                            if (state.Reply.Type != HttpReplyType.Incomplete) {
                                // The chunk that completed the headers may also hold body bytes
                                // and tunneled data. Up to ContentLength of them go into the
                                // reply, and the rest stay in newBuffer. Breaking here stops line
                                // parsing, so whatever text remains in the cache is handled as
                                // bytes instead.
                                newBuffer = state.AsyncReceiveState.GetRemainingBuffer(byteEncoding);
                                if ((newBuffer != null) && (newBuffer.Length > 0) && (state.Reply.ContentLength > 0)) {
                                    int contentLength = System.Math.Min(newBuffer.Length, state.Reply.ContentLength);
                                    state.Reply.AddContent(newBuffer, 0, contentLength);
                                    if (contentLength < newBuffer.Length) {
                                        byte[] origin = newBuffer;
                                        newBuffer = new byte[origin.Length - contentLength];
                                        System.Buffer.BlockCopy(origin, contentLength, newBuffer, 0, newBuffer.Length);
                                    } else {
                                        newBuffer = null;
                                    }
                                }
                                break;
                            }
                        }
                    } else {
                        // Body-only reads go straight into the reply, and the text cache is no
                        // longer used.
                        state.Reply.AddContent(state.AsyncReceiveState.Buffer, 0, count);
                        readCount += count;
                    }
                } while ((state.Reply == null) || (state.Reply.Type == HttpReplyType.Incomplete) || (readCount < state.Reply.ContentLength));
                if (state.Reply.Type == HttpReplyType.Success) {
                    // Returns the leftover tunnel bytes, or null when no bytes followed the reply.
                    return newBuffer;
                }
                throw new HttpReplyException(state.Reply);
            }
            catch (System.Exception caught) {
                throw new FtpIOException("An error occurred while communicating with the proxy server.", caught);
            }
        }
        /// <summary>
        /// Builds, for example, "CONNECT host:21 HTTP/1.1", then a Host line without the port,
        /// optional authorization lines, and the blank line that ends the headers, each terminated
        /// by CRLF. The "user:password" pair is UTF-8 encoded and Base64-encoded once, then sent in
        /// both Authorization and Proxy-Authorization.
        /// </summary>
        private string BuildConnectCommand(string hostName, int port) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("CONNECT ");
            builder.Append(hostName);
            builder.Append(":");
            builder.Append(port.ToString());
            builder.Append(" HTTP/1.1\r\n");
            builder.Append("Host: ");
            builder.Append(hostName);
            builder.Append("\r\n");
            // Instances built without credentials leave m_userName null and send no authorization.
            if ((m_userName != null) && (m_userName.Length > 0)) {
                string temp = m_userName + ":" + m_password;
                string authorization = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(temp));
                builder.Append("Authorization: Basic ");
                builder.Append(authorization);
                builder.Append("\r\n");
                builder.Append("Proxy-Authorization: Basic ");
                builder.Append(authorization);
                builder.Append("\r\n");
            }
            builder.Append("\r\n");
            return builder.ToString();
        }
    }
}
