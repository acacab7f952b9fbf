/*
 * Exposes the data of the item a ZipReader is on as a forward-only, read-only Stream, so that it
 * can be handed to code that expects a Stream. Each Read is passed on to ZipReader.ReadItemData.
 * Seeking, length, position and writing all throw NotSupportedException. Dispose only drops the
 * reference to the reader and does not close it.
 */
using System;
using System.IO;

namespace Xceed.Zip.ReaderWriter
{
    // A read-only stream over the data of the item the ZipReader is on.
    internal class ItemDataStreamReader : Stream
    {
        /// <summary>
        /// Null once disposed; CanRead and Read use it as the closed flag.
        /// </summary>
        private ZipReader m_zipReader;

        public ItemDataStreamReader( ZipReader zipReader )
        {
            if( zipReader == null )
                throw new ArgumentNullException( "zipReader" );

            m_zipReader = zipReader;
        }

        public override bool CanRead
        {
            get
            {
                return ( m_zipReader != null );
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException( "The item data stream cannot seek." );
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException( "The item data stream cannot seek." );
            }
            set
            {
                throw new NotSupportedException( "The item data stream cannot seek." );
            }
        }

        /// <summary>
        /// Nothing is buffered here, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read( byte[] buffer, int offset, int count )
        {
            if( m_zipReader == null )
                throw new ObjectDisposedException( "ItemDataStreamReader" );

            // The count and the bytes come from ReadItemData unchanged; this stream keeps no
            // position of its own.
            return m_zipReader.ReadItemData( buffer, offset, count );
        }

        public override void Write( byte[] buffer, int offset, int count )
        {
            throw new NotSupportedException( "The item data stream cannot be written to." );
        }

        public override long Seek( long offset, SeekOrigin origin )
        {
            throw new NotSupportedException( "The item data stream cannot seek." );
        }

        public override void SetLength( long value )
        {
            throw new NotSupportedException( "The item data stream cannot seek." );
        }

        protected override void Dispose( bool disposing )
        {
            // After this, Read throws ObjectDisposedException and CanRead is false; disposing
            // again does no harm.
            m_zipReader = null;
            base.Dispose( disposing );
        }
    }
}
