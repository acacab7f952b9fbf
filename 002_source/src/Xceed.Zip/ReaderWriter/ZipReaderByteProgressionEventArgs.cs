/*
 * Event data reporting how far the bytes of one item have been processed. It carries the item's
 * local header, the bytes done so far and, when known, the total to expect.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipReaderByteProgressionEventArgs : EventArgs
    {
        private ZipItemLocalHeader m_zipItemLocalHeader;
        private long m_bytesProcessed;
        /// <summary>
        /// Stays null when the two-argument constructor is used, so a handler must test HasValue
        /// before computing a percentage.
        /// </summary>
        private long? m_totalBytes;

        public ZipReaderByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed )
        {
            m_zipItemLocalHeader = zipItemLocalHeader;
            m_bytesProcessed = bytesProcessed;
        }

        /// <summary>
        /// Chains to the two-argument constructor, then adds the total. For example, 250 of 1000
        /// bytes gives 25 percent.
        /// </summary>
        public ZipReaderByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed, long totalBytes )
            : this( zipItemLocalHeader, bytesProcessed )
        {
            m_totalBytes = totalBytes;
        }

        public long BytesProcessed
        {
            get
            {
                return m_bytesProcessed;
            }
        }

        // The uncompressed size of the item, when its local header gives it.
        public long? TotalBytes
        {
            get
            {
                return m_totalBytes;
            }
        }

        public ZipItemLocalHeader ZipItemLocalHeader
        {
            get
            {
                return m_zipItemLocalHeader;
            }
        }
    }
}
