/*
 * Provides a read-only stream over a remote FTP file and a short-lived cache of one folder's
 * listing. FtpStream borrows an FtpClient from the FtpConnection for each download it opens. It
 * wraps the download so that closing it hands the client back, and it reopens the download at the
 * current position when a seek moves beyond what it can skip by reading. The file size is fetched
 * once, lazily, and decides whether seeking is allowed. VolatileFtpFolderInfo holds item infos by
 * name until its expiration time passes or Discard is called.
 */
namespace Xceed.Ftp {
    internal class FtpStream : System.IO.Stream {
        private bool m_disposed;
        private FtpConnection m_connection;
        private FtpFile m_sourceFile;
        private System.IO.Stream m_innerStream;
        private long m_position;
        private string m_folder = string.Empty;
        private string m_name = string.Empty;
        private RepresentationType m_representationType = RepresentationType.Binary;
        /// <summary>
        /// long.MinValue marks a size not yet asked for. UpdateLength replaces it with the size, or
        /// with -1 when no item info is found.
        /// </summary>
        private long m_length = -9223372036854775808L;
        public FtpStream(FtpConnection connection, RepresentationType representationType, string workingFolder, string name, FtpFile sourceFile) {
            if (connection == null) {
                throw new System.ArgumentNullException("connection");
            }
            if (!System.Enum.IsDefined(typeof(RepresentationType), representationType)) {
                throw new System.ArgumentException("Invalid enumeration value.", "representationType");
            }
            if (workingFolder == null) {
                throw new System.ArgumentNullException("workingFolder");
            }
            if (workingFolder.Length == 0) {
                throw new System.ArgumentException("The workingFolder cannot be empty.", "workingFolder");
            }
            if (name == null) {
                throw new System.ArgumentNullException("name");
            }
            if (name.Length == 0) {
                throw new System.ArgumentException("The name cannot be empty.", "name");
            }
            if (sourceFile == null) {
                throw new System.ArgumentNullException("sourceFile");
            }
            m_connection = connection;
            m_representationType = representationType;
            m_folder = workingFolder;
            m_name = name;
            m_sourceFile = sourceFile;
            // The download is opened at construction, so a missing file or refused connection
            // fails here and not at the first Read.
            UpdateStream();
        }
        public override bool CanRead {
            get { return true; }
        }
        public override bool CanSeek {
            // May contact the server the first time, since it triggers the size lookup. Seeking
            // needs a known size to clamp offsets and to resolve End-relative ones.
            get { return !(UpdateLength() == -1); }
        }
        public override bool CanWrite {
            get { return false; }
        }
        public override long Length {
            get {
                CheckIfDisposed();
                return UpdateLength();
            }
        }
        public override long Position {
            get {
                CheckIfDisposed();
                return m_position;
            }
            set {
                Seek(value, System.IO.SeekOrigin.Begin);
            }
        }
        /// <summary>
        /// Converts the offset to an absolute position clamped to 0..length. It then either skips
        /// forward on the open download or closes it so the next Read reopens at the new position.
        /// For example, in a file of at least 50000 bytes at position 1000, a seek to 5000 reads
        /// and discards 4000 bytes, while a seek to 50000 or back to 500 closes the download.
        /// </summary>
        public override long Seek(long offset, System.IO.SeekOrigin origin) {
            CheckIfDisposed();
            long length = UpdateLength();
            if (length == -1) {
                throw new System.NotSupportedException("This Stream does not support seeking.");
            }
            int count;
            byte[] buffer;
            int read;
            switch (origin) {
                case System.IO.SeekOrigin.Current:
                    offset += m_position;
                    break;
                case System.IO.SeekOrigin.End:
                    offset = length + offset;
                    break;
            }
            if (offset < 0) {
                offset = 0;
            } else {
                if (offset > length) {
                    offset = length;
                }
            }
            // With no open download there is nothing to skip, and only m_position changes.
            if (m_innerStream != null) {
                // Forward moves of at most 32768 bytes are read through on the open download
                // instead of being reopened with a restart offset.
                if ((offset >= m_position) && ((offset - m_position) <= 32768)) {
                    count = (int) (offset - m_position);
                    if (count > 0) {
                        buffer = new byte[count];
                        while (count > 0) {
                            read = m_innerStream.Read(buffer, 0, count);
                            // The download ended early. Offset is pulled back by the bytes not
                            // skipped so m_position matches what was actually consumed, and the
                            // spent download is dropped.
                            if (read == 0) {
                                offset -= count;
                                m_innerStream.Close();
                                m_innerStream = null;
                                break;
                            } else {
                                count -= read;
                            }
                        }
                    }
                } else {
                    m_innerStream.Close();
                    m_innerStream = null;
                }
            }
            m_position = offset;
            return offset;
        }
        public override void SetLength(long value) {
            throw new System.NotSupportedException("This Stream does not support writing.");
        }
        public override void Flush() {
            CheckIfDisposed();
        }
        public override int Read(byte[] buffer, int offset, int count) {
            CheckIfDisposed();
            // Reopens the download at m_position if a seek or an earlier close dropped it.
            System.IO.Stream innerStream = UpdateStream();
            int read = innerStream.Read(buffer, offset, count);
            // Position counts only the bytes returned, which is the restart offset UpdateStream
            // uses when it reopens.
            m_position += read;
            return read;
        }
        public override void Write(byte[] buffer, int offset, int count) {
            throw new System.NotSupportedException("This Stream does not support writing.");
        }
        /// <summary>
        /// Asks the server only once, and keeps the answer, including -1, for the life of the
        /// stream.
        /// </summary>
        private long UpdateLength() {
            if (m_length == long.MinValue) {
                FtpItemInfo itemInfo = m_connection.GetItemInfo(m_folder, m_name);
                if (itemInfo == null) {
                    m_length = -1;
                } else {
                    m_length = itemInfo.Size;
                }
            }
            return m_length;
        }
        /// <summary>
        /// Opens a download only when none is open, and otherwise returns the current one. A zero
        /// position downloads from the start; any other position asks the server to resume there.
        /// </summary>
        private System.IO.Stream UpdateStream() {
            if (m_innerStream == null) {
                // This call is not inside the try, so a failure in the size lookup reaches the
                // caller as thrown, not rewrapped.
                UpdateLength();
                FtpClient client = null;
                try {
                    client = m_connection.AcquireConnection(m_folder);
                    client.RepresentationType = m_representationType;
                    System.IO.Stream stream = null;
                    if (m_position == 0) {
                        stream = client.GetDownloadStream(m_name);
                    } else {
                        stream = client.GetDownloadStream(m_name, m_position);
                    }
                    // The borrowed client travels with the wrapper so the closing handler can
                    // return it to the connection.
                    Xceed.Utils.Streams.NotifyStream notifyStream =
                        new Xceed.Utils.Streams.NotifyStream(stream, client);
                    notifyStream.ClosingStream += new Xceed.Utils.Streams.ClosingStreamEventHandler(OnReadStreamClosed);
                    m_innerStream = notifyStream;
                }
                catch (FtpIOException caught) {
                    // On failure the client is returned before rethrowing. A failure while
                    // returning it is swallowed so the original error is the one reported.
                    if (client != null) {
                        try {
                            m_connection.ReleaseConnection(client);
                        }
                        catch {
                        }
                    }
                    // FTP I/O errors become FileSystemIOException and everything else becomes
                    // FileSystemException, both naming m_sourceFile.
                    throw new Xceed.FileSystem.FileSystemIOException("An error occurred while opening a file for reading.",
                        m_sourceFile, caught);
                }
                catch (System.Exception caught) {
                    if (client != null) {
                        try {
                            m_connection.ReleaseConnection(client);
                        }
                        catch {
                        }
                    }
                    throw new Xceed.FileSystem.FileSystemException("An error occurred while opening a file for reading.", m_sourceFile,
                        caught);
                }
            }
            return m_innerStream;
        }
        private void OnReadStreamClosed(object sender, Xceed.Utils.Streams.NotifyStreamArgs e) {
            Xceed.Utils.Streams.NotifyStream notifyStream = sender as Xceed.Utils.Streams.NotifyStream;
            // Unsubscribing stops the handler from running again for the same wrapper. The client
            // arrives through the event's UserData; anything that is not an FtpClient releases
            // nothing.
            notifyStream.ClosingStream -= new Xceed.Utils.Streams.ClosingStreamEventHandler(OnReadStreamClosed);
            FtpClient client = e.UserData as FtpClient;
            if (client != null) {
                try {
                    m_connection.ReleaseConnection(client);
                }
                catch {
                }
            }
        }
        ~FtpStream() {
            // Do NOT dispose managed objects in the finalizer!
            Dispose(false);
        }
        /// <summary>
        /// Only an explicit Dispose closes the open download; from the finalizer the reference is
        /// just dropped. Later calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!m_disposed) {
                if (disposing) {
                    if (m_innerStream != null) {
                        m_innerStream.Close();
                    }
                }
                m_innerStream = null;
                m_disposed = true;
            }
        }
        private void CheckIfDisposed() {
            if (m_disposed) {
                throw new System.ObjectDisposedException("FtpStream", "Cannot access a stream once it has been closed.");
            }
        }
    }

    /// <summary>
    /// Caches a folder's item infos by exact name together with an expiration time. Readers test
    /// Expired and call Update to refill it.
    /// </summary>
    internal class VolatileFtpFolderInfo {
        private object m_lock = new object();
        private System.Collections.Hashtable m_itemInfos = new System.Collections.Hashtable();
        private System.DateTime m_expiration = System.DateTime.MinValue;
        public VolatileFtpFolderInfo(FtpItemInfoList items, System.TimeSpan duration) {
            Update(items, duration);
        }
        public bool Expired {
            // Expires once the current local time reaches m_expiration; MinValue makes it expired
            // at once.
            get { return m_expiration <= System.DateTime.Now; }
        }
        public FtpItemInfo GetItemInfo(string name) {
            if (name == null) {
                throw new System.ArgumentNullException("name");
            }
            // An empty name yields FtpItemInfo.Empty without a lookup, and an unknown name yields
            // null.
            if (name.Length == 0) {
                return FtpItemInfo.Empty;
            }
            lock (m_lock) {
                if (m_itemInfos.Contains(name)) {
                    return m_itemInfos[name] as FtpItemInfo;
                }
            }
            return null;
        }
        public void Update(FtpItemInfoList items, System.TimeSpan duration) {
            // Checked before anything changes, so a bad duration leaves the old contents and
            // expiration in place.
            if (duration <= System.TimeSpan.Zero) {
                throw new System.ArgumentException("The duration must be greater than zero.", "duration");
            }
            // The expiration is set outside the lock, before the new items go in.
            m_expiration = System.DateTime.Now.Add(duration);
            lock (m_lock) {
                m_itemInfos.Clear();
                if (items != null) {
                    foreach (FtpItemInfo itemInfo in items) {
                        // Hashtable.Add throws on a second item with the same name, which stops
                        // the refill part way.
                        m_itemInfos.Add(itemInfo.Name, itemInfo);
                    }
                }
            }
        }
        public void Discard() {
            // Only marks the cache expired. The entries stay, and GetItemInfo still returns them
            // until the next Update.
            m_expiration = System.DateTime.MinValue;
        }
    }
}
