/*
 * Holds the location of a proxy, given either as a host name and port or as an IP endpoint, and
 * leaves the protocol exchange to subclasses through Handshake. A host name may carry its own port
 * after a colon, which replaces the port argument. UpdateProxyAddress turns a host name into an
 * endpoint once, trying it as an IP literal first and then through DNS, and keeps the first IPv4
 * address.
 */
namespace Xceed.Ftp {
    public abstract class ProxyClient {
        private string m_hostName;
        private int m_port;
        private System.Net.IPEndPoint m_address;
        protected ProxyClient() {
        }
        protected ProxyClient(string hostName, int port) {
            if (hostName == null) {
                throw new System.ArgumentNullException("hostName");
            }
            if (hostName.Length == 0) {
                throw new System.ArgumentException("The hostName cannot be empty.", "hostName");
            }
            // Any name containing a colon is split at the last one: "proxy:8080" gives host
            // "proxy" and port 8080, replacing the port passed in. The suffix must be plain
            // digits, since NumberStyles.None allows no sign or spaces.
            int index = hostName.LastIndexOf(':');
            if (index > -1) {
                try {
                    port = int.Parse(hostName.Substring(index + 1), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture);
                    hostName = hostName.Substring(0, index);
                }
                catch (System.Exception caught) {
                    Xceed.Utils.Exceptions.ThrowException.ThrowArgumentException("Invalid port value embedded in the host name.", "hostName", caught);
                }
            }
            // Zero is accepted, and the range is inclusive at both ends.
            if ((port < 0) || (port > 65535)) {
                Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException("port", port, "The port number must be between " + 0.ToString(System.Globalization.CultureInfo.InvariantCulture) + " and " + 65535.ToString(System.Globalization.CultureInfo.InvariantCulture) + " inclusively.");
            }
            m_hostName = hostName;
            m_port = port;
        }
        protected ProxyClient(System.Net.IPEndPoint address) {
            if (address == null) {
                throw new System.ArgumentNullException("address");
            }
            m_address = address;
        }
        public string HostName {
            get {
                // A null host name means the instance was built from an endpoint, so the name and
                // port come from it.
                if (m_hostName == null) {
                    return m_address.Address.ToString();
                }
                return m_hostName;
            }
        }
        public int Port {
            get {
                if (m_hostName == null) {
                    return m_address.Port;
                }
                return m_port;
            }
        }
        public System.Net.IPEndPoint Address {
            get {
                return m_address;
            }
        }
        /// <summary>
        /// Runs the proxy negotiation on an open socket stream for the target host and port.
        /// HttpProxyClient returns the bytes it read beyond its reply.
        /// </summary>
        internal abstract byte[] Handshake(Xceed.Ftp.Engine.FtpCommandChannel commandChannel, System.IO.Stream socketStream, string hostName, int port);
        internal void UpdateProxyAddress() {
            // Does nothing when an endpoint already exists, so resolution happens at most once per
            // instance.
            if (m_address == null) {
                try {
                    System.Net.IPAddress address = System.Net.IPAddress.Parse(m_hostName);
                    m_address = new System.Net.IPEndPoint(address, m_port);
                }
                catch {
                    System.Net.IPHostEntry host = null;
                    try {
                        host = System.Net.Dns.GetHostEntry(m_hostName);
                    }
                    catch (System.Net.Sockets.SocketException caught) {
                        throw new FtpIOException("An error occurred while resolving the server hostname to a valid IP address.", caught);
                    }
                    catch (System.Exception caught) {
                        throw new FtpInternalException("An unexpected error occurred while resolving the server hostname.", caught);
                    }
                    if (host.AddressList.Length == 0) {
                        throw new System.ArgumentException("Cannot find IP address for the provided host name.");
                    }
                    // IPv6 results are skipped, and the first IPv4 address in list order wins.
                    foreach (System.Net.IPAddress unknownAddress in host.AddressList) {
                        if (unknownAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                            m_address = new System.Net.IPEndPoint(unknownAddress, m_port);
                            break;
                        }
                    }
                    if (m_address == null) {
                        throw new System.ArgumentException("Cannot find an IPv4 address for the specified host name.");
                    }
                }
            }
        }
    }
}
