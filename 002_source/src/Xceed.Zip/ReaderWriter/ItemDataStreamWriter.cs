/*
 * Exposes the data of the item a ZipWriter is on as a forward-only, write-only Stream, so that any
 * code writing to a Stream can supply that data. Each Write is passed on to
 * ZipWriter.WriteItemData. Reading, seeking, length and position all throw NotSupportedException.
 * Dispose only drops the reference to the writer and does not close it.
 */
using System;
using System.IO;

namespace Xceed.Zip.ReaderWriter
{
    // A write-only stream of the data of the item the ZipWriter is on.
    internal class ItemDataStreamWriter : Stream
    {
        /// <summary>
        /// Null once disposed; CanWrite and Write use it as the closed flag.
        /// </summary>
        private ZipWriter m_zipWriter;

        public ItemDataStreamWriter( ZipWriter zipWriter )
        {
            if( zipWriter == null )
                throw new ArgumentNullException( "zipWriter" );

            m_zipWriter = zipWriter;
        }

        public override bool CanRead
        {
            get
            {
                return false;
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
                return ( m_zipWriter != null );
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
        /// Nothing is buffered here: every Write already reaches the ZipWriter.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read( byte[] buffer, int offset, int count )
        {
            throw new NotSupportedException( "The item data stream cannot be read from." );
        }

        public override void Write( byte[] buffer, int offset, int count )
        {
            if( m_zipWriter == null )
                throw new ObjectDisposedException( "ItemDataStreamWriter" );

            // The bytes go straight to WriteItemData; this stream keeps no count or position of
            // its own.
            m_zipWriter.WriteItemData( buffer, offset, count );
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
            // After this, Write throws ObjectDisposedException and CanWrite is false; disposing
            // again does no harm.
            m_zipWriter = null;
            base.Dispose( disposing );
        }
    }
}
