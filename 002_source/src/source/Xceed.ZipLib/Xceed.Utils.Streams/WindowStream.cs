/*
 * Presents a read-only slice of an inner stream, mapping window positions 0 to size onto inner
 * positions offset to offset + size. Read clamps each request to the bytes left in the window.
 * Before reading, it repositions the inner stream whenever the inner position differs from the
 * window's. Seek updates the window position and, when the inner stream can seek, moves it as
 * well; over a non-seekable inner stream, only seeks that do not go backwards are accepted.
 * Disposing closes the inner stream, since this class has no transient option.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Exposes for reading a part of an inner stream, from a given offset and for
  // a given number of bytes. Positions are relative to the start of the window.
  internal class WindowStream : Stream, IPassThroughStream
  {
    // A window that starts at the inner stream's current position.
    public WindowStream( Stream innerStream, long size )
      : this( innerStream, ( innerStream == null ) ? 0 : innerStream.Position, size )
    {
    }

    /// <summary>
    /// Example: offset 1000 and size 200 expose inner bytes 1000 through 1199, and Position 0 reads
    /// inner byte 1000. Neither value is checked against the inner length.
    /// </summary>
    public WindowStream( Stream innerStream, long offset, long size )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      if( offset < 0 )
        throw new ArgumentOutOfRangeException( "offset", offset, "The offset cannot be negative." );

      if( size < 0 )
        throw new ArgumentOutOfRangeException( "size", size, "The size cannot be negative." );

      m_innerStream = innerStream;
      m_offset = offset;
      m_size = size;
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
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
        return ( m_innerStream != null ) && m_innerStream.CanSeek;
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
        return m_size;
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
        this.Seek( value, SeekOrigin.Begin );
      }
    }

    public override void Flush()
    {
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();

      long target;

      switch( origin )
      {
        case SeekOrigin.Begin:
          target = offset;
          break;

        case SeekOrigin.Current:
          target = checked( m_position + offset );
          break;

        default:
          // End is relative to the window size, so Seek(-10, End) on a 200-byte window gives 190.
          // Any origin other than Begin or Current also takes this branch.
          target = checked( m_size + offset );
          break;
      }

      // Targets beyond the size are allowed, and Read then returns 0.
      if( target < 0 )
        throw new IOException( "An attempt was made to seek before the beginning of the stream." );

      if( !m_innerStream.CanSeek && target < m_position )
        throw new NotSupportedException( "The stream cannot seek backwards." );

      m_position = target;

      // The inner stream follows, for whoever reads it next.
      if( m_innerStream.CanSeek )
        m_innerStream.Seek( checked( m_offset + m_position ), SeekOrigin.Begin );

      return m_position;
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "The length of the stream cannot be changed." );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      // Example: with size 200, position 190 and count 64, remaining is 10, so at most 10 bytes
      // are read and the position ends at 200.
      long remaining = m_size - m_position;

      if( remaining <= 0 || count <= 0 )
        return 0;

      if( count > remaining )
        count = ( int )remaining;

      long innerPosition = checked( m_offset + m_position );

      if( m_innerStream.Position != innerPosition )
        m_innerStream.Seek( innerPosition, SeekOrigin.Begin );

      int read = m_innerStream.Read( buffer, offset, count );
      // The position advances by what the inner stream returned, which may be less than count.
      m_position += read;

      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException( "The stream cannot be written to." );
    }

    protected override void Dispose( bool disposing )
    {
      try
      {
        if( disposing && ( m_innerStream != null ) )
          m_innerStream.Close();
      }
      finally
      {
        m_innerStream = null;
        base.Dispose( disposing );
      }
    }

    private void CheckIfDisposed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "WindowStream" );
    }

    private Stream m_innerStream;
    private long m_offset;
    private long m_size;
    private long m_position;
  }
}
