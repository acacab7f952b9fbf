/*
 * Holds back the last bytes of a stream so that readers see only the data before a trailer. It
 * keeps a sliding window of ReservedFooter bytes. Each read first fills the window, then reads as
 * much new data as asked and hands out the oldest bytes while keeping the newest, so the window
 * always holds the latest bytes read. Once the inner stream ends, the window is the footer.
 * ReservedFooter must be set before the first Read, and GetFooter drains any data left.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Reads a stream whose last bytes are a footer that is not part of its data:
  // the ReservedFooter last bytes are held back from the reads and are given by
  // GetFooter once the data has been read.
  internal class HeaderFooterStream : Stream, IPassThroughStream, ITransientStream
  {
    public HeaderFooterStream( Stream innerStream )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_innerStream = innerStream;
      m_footer = new byte[ 0 ];
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public bool Transient
    {
      get
      {
        return m_transient;
      }
      set
      {
        m_transient = value;
      }
    }

    public int ReservedFooter
    {
      get
      {
        return m_footer.Length;
      }
      set
      {
        if( value < 0 )
          throw new ArgumentOutOfRangeException( "ReservedFooter", value, "The footer size cannot be negative." );

        if( m_started )
          throw new InvalidOperationException( "The footer size cannot change once the stream has been read." );

        // A new array drops any held bytes. That is why the size is locked once reading starts.
        m_footer = new byte[ value ];
      }
    }

    // Copies the footer into the buffer, reading what data is left first.
    public void GetFooter( byte[] buffer, int offset )
    {
      this.CheckIfDisposed();

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 || offset > buffer.Length - m_footer.Length )
        throw new ArgumentOutOfRangeException( "offset" );

      byte[] discarded = new byte[ 4096 ];

      // Reads past the data left so that the window ends up holding the true last bytes.
      while( this.Read( discarded, 0, discarded.Length ) > 0 )
      {
      }

      // A stream shorter than the footer ends with the window only part filled.
      if( m_footerCount < m_footer.Length )
        throw new EndOfStreamException( "The stream ended before its footer." );

      Buffer.BlockCopy( m_footer, 0, buffer, offset, m_footer.Length );
    }

    public override bool CanRead
    {
      get
      {
        return ( m_innerStream != null ) && m_innerStream.CanRead;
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
        throw new NotSupportedException( "A HeaderFooterStream cannot seek." );
      }
    }

    public override long Position
    {
      get
      {
        return m_position;
      }
      set
      {
        throw new NotSupportedException( "A HeaderFooterStream cannot seek." );
      }
    }

    public override void Flush()
    {
      this.CheckIfDisposed();
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 || count < 0 || count > buffer.Length - offset )
        throw new ArgumentOutOfRangeException( "count" );

      m_started = true;

      int footerLength = m_footer.Length;

      // With no footer the reads go straight through.
      if( footerLength == 0 )
      {
        int read = m_innerStream.Read( buffer, offset, count );
        m_position += read;
        return read;
      }

      // Once the end is seen, every later read returns 0 without touching the inner stream.
      if( count == 0 || m_ended )
        return 0;

      // The bytes held are always the last ones read.
      while( m_footerCount < footerLength )
      {
        // The window is filled before any data is handed out. A stream no longer than the footer
        // gives no data at all.
        int read = m_innerStream.Read( m_footer, m_footerCount, footerLength - m_footerCount );

        if( read == 0 )
        {
          m_ended = true;
          return 0;
        }

        m_footerCount += read;
      }

      // The scratch buffer is kept between reads and grows only when a larger count is asked for.
      if( m_readBuffer == null || m_readBuffer.Length < count )
        m_readBuffer = new byte[ Math.Max( count, 4096 ) ];

      int bytesRead = m_innerStream.Read( m_readBuffer, 0, count );

      if( bytesRead == 0 )
      {
        m_ended = true;
        return 0;
      }

      // With a footer of 4 holding F0 to F3 and 2 new bytes N0 and N1, the caller gets F0 and F1
      // and the window becomes F2, F3, N0, N1.
      if( bytesRead <= footerLength )
      {
        // The oldest held bytes are data; the new ones are held in their place.
        Buffer.BlockCopy( m_footer, 0, buffer, offset, bytesRead );
        Buffer.BlockCopy( m_footer, bytesRead, m_footer, 0, footerLength - bytesRead );
        Buffer.BlockCopy( m_readBuffer, 0, m_footer, footerLength - bytesRead, bytesRead );
      }
      else
      {
        // With a footer of 4 and 10 new bytes, the caller gets the 4 held bytes and then new bytes
        // 0 to 5, and new bytes 6 to 9 are held. The count returned is 10, as many as were read.
        Buffer.BlockCopy( m_footer, 0, buffer, offset, footerLength );
        Buffer.BlockCopy( m_readBuffer, 0, buffer, offset + footerLength, bytesRead - footerLength );
        Buffer.BlockCopy( m_readBuffer, bytesRead - footerLength, m_footer, 0, footerLength );
      }

      m_position += bytesRead;

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException( "A HeaderFooterStream cannot be written to." );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "A HeaderFooterStream cannot seek." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "A HeaderFooterStream cannot seek." );
    }

    protected override void Dispose( bool disposing )
    {
      if( m_innerStream != null )
      {
        // A transient stream leaves the inner stream open for its owner. Either way this wrapper
        // is marked disposed.
        if( disposing && !m_transient )
          m_innerStream.Close();

        m_innerStream = null;
      }

      base.Dispose( disposing );
    }

    private void CheckIfDisposed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "HeaderFooterStream", "Cannot access a stream once it has been closed." );
    }

    private Stream m_innerStream;
    private byte[] m_footer;
    private int m_footerCount;
    private byte[] m_readBuffer;
    private long m_position;
    private bool m_started;
    private bool m_ended;
    private bool m_transient;
  }
}
