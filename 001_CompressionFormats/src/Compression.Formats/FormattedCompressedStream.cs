using System;
using System.IO;

namespace Xceed.Compression.Formats
{
  /// <summary>
  /// The base class of the compressed streams that surround their compressed data with a
  /// header and a footer, such as the <see cref="GZipCompressedStream"/> and the
  /// <see cref="PPMdCompressedStream"/>.
  /// </summary>
  /// <remarks>
  /// The first Read reads the header from the inner stream and gets from the derived class the
  /// stream the data is decompressed from; when that stream has no more data, the footer is read.
  /// A derived class that calls <see cref="Reset"/> once its footer is read lets the next Read
  /// start a new segment with its own header. The first Write writes the header and gets the
  /// stream the data is compressed into; closing the stream completes the compressed data and
  /// writes the footer.
  /// </remarks>
  public abstract class FormattedCompressedStream : Stream
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="FormattedCompressedStream"/> class.
    /// </summary>
    /// <param name="inner">The stream containing the formatted compressed data for reading, or
    /// receiving it for writing.</param>
    protected FormattedCompressedStream( Stream inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_innerStream = inner;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the stream the data of the current segment is decompressed from or compressed into,
    /// as returned by <see cref="ReadHeader"/> or <see cref="WriteHeader"/>; null before the header.
    /// </summary>
    public Stream InnerStream
    {
      get
      {
        return m_dataStream;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the inner stream is left open when this stream is closed.
    /// </summary>
    public bool Transient
    {
      get
      {
        this.CheckIfDisposed();
        return m_transient;
      }
      set
      {
        this.CheckIfDisposed();
        m_transient = value;
      }
    }

    public override bool CanRead
    {
      get
      {
        return !m_disposed && !m_writing && m_innerStream.CanRead;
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
        return !m_disposed && !m_reading && m_innerStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        throw new NotSupportedException( "A FormattedCompressedStream object is not seekable." );
      }
    }

    public override long Position
    {
      get
      {
        throw new NotSupportedException( "A FormattedCompressedStream object is not seekable." );
      }
      set
      {
        throw new NotSupportedException( "A FormattedCompressedStream object is not seekable." );
      }
    }

    #endregion

    #region Stream methods

    public override void Flush()
    {
      this.CheckIfDisposed();

      if( m_writing && ( m_dataStream != null ) )
        m_dataStream.Flush();

      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "A FormattedCompressedStream object is not seekable." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "A FormattedCompressedStream object is not seekable." );
    }

    /// <summary>
    /// Reads and decompresses data. The header is read first; when the compressed data of the
    /// segment is exhausted, the footer is read and 0 is returned.
    /// </summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( m_writing )
        throw new NotSupportedException( "This stream is being written to, it cannot be read from." );

      m_reading = true;

      if( m_dataStream == null )
        m_dataStream = this.ReadHeader( m_innerStream );

      int bytesRead = m_dataStream.Read( buffer, offset, count );

      if( ( bytesRead == 0 ) && ( count > 0 ) && !m_footerRead )
      {
        m_footerRead = true;
        this.ReadFooter( m_innerStream );
      }

      return bytesRead;
    }

    /// <summary>
    /// Compresses and writes data. The header is written before the first data.
    /// </summary>
    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( m_reading )
        throw new NotSupportedException( "This stream is being read from, it cannot be written to." );

      m_writing = true;

      if( m_dataStream == null )
        m_dataStream = this.WriteHeader( m_innerStream );

      m_dataStream.Write( buffer, offset, count );
    }

    protected override void Dispose( bool disposing )
    {
      if( m_disposed )
        return;

      try
      {
        if( disposing && ( m_dataStream != null ) )
        {
          // Closing the data stream completes the compressed data, which the footer follows.
          m_dataStream.Close();

          if( m_writing )
            this.WriteFooter( m_innerStream );
        }
      }
      finally
      {
        m_dataStream = null;
        m_disposed = true;

        if( disposing && !m_transient )
          m_innerStream.Close();

        base.Dispose( disposing );
      }
    }

    #endregion

    #region Format methods

    /// <summary>
    /// Ends the current segment: the next Read starts with a new header.
    /// </summary>
    protected virtual void Reset()
    {
      if( m_dataStream != null )
      {
        m_dataStream.Close();
        m_dataStream = null;
      }

      m_footerRead = false;
    }

    /// <summary>
    /// Reads the header from stream and returns the stream to read the decompressed data from.
    /// </summary>
    protected abstract Stream ReadHeader( Stream stream );

    /// <summary>
    /// Writes the header to stream and returns the stream to write the data to compress to.
    /// </summary>
    protected abstract Stream WriteHeader( Stream stream );

    /// <summary>
    /// Reads the footer that follows the compressed data from stream.
    /// </summary>
    protected abstract void ReadFooter( Stream stream );

    /// <summary>
    /// Writes the footer after the compressed data to stream.
    /// </summary>
    protected abstract void WriteFooter( Stream stream );

    #endregion

    private void CheckIfDisposed()
    {
      if( m_disposed )
        throw new ObjectDisposedException( this.GetType().Name, "Cannot access a stream once it has been closed." );
    }

    private Stream m_innerStream;
    private Stream m_dataStream;
    private bool m_transient;
    private bool m_reading;
    private bool m_writing;
    private bool m_footerRead;
    private bool m_disposed;
  }
}
