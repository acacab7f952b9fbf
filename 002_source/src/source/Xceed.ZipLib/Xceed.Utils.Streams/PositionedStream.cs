/*
 * Wraps a forward-only stream and counts the bytes passed through it, starting from the position
 * given at construction, so that callers can read a Position. Read adds the count the inner stream
 * returned; Write adds the requested count. Both additions are checked, so going past
 * long.MaxValue throws OverflowException. Seek only confirms the current position. Disposal nulls
 * the inner reference, which CheckIfDisposed treats as the closed marker.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Keeps track of the position on a stream that cannot seek, starting at a
  // known offset. Only the current position can be "sought".
  internal class PositionedStream : Stream, IPassThroughStream, ITransientStream
  {
    public PositionedStream( Stream innerStream )
      : this( innerStream, 0 )
    {
    }

    /// <summary>
    /// position is the offset given to the inner stream's first byte. Example: with 100, a Read
    /// returning 20 bytes makes Position 120.
    /// </summary>
    public PositionedStream( Stream innerStream, long position )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      if( position < 0 )
        throw new ArgumentOutOfRangeException( "position", position, "The position cannot be negative." );

      m_innerStream = innerStream;
      m_position = position;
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
        return ( m_innerStream != null ) && m_innerStream.CanWrite;
      }
    }

    /// <summary>
    /// Length reports the current position, so the end is wherever the stream currently is.
    /// </summary>
    public override long Length
    {
      get
      {
        return m_position;
      }
    }

    public override long Position
    {
      get
      {
        return m_position;
      }
      // Setting Position is a Seek from Begin, so it succeeds only for the current value.
      set
      {
        this.Seek( value, SeekOrigin.Begin );
      }
    }

    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();

      long target = offset;

      // Example: at position 50, Seek(0, Current) and Seek(50, Begin) both return 50, while
      // Seek(10, Current) computes 60 and throws NotSupportedException.
      if( origin == SeekOrigin.Current )
        target = checked( m_position + offset );
      else if( origin == SeekOrigin.End )
        throw new NotSupportedException( "The stream cannot seek from its end." );

      if( target != m_position )
        throw new NotSupportedException( "The stream cannot seek away from its current position." );

      return m_position;
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "The length of the stream cannot be changed." );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      int read = m_innerStream.Read( buffer, offset, count );
      m_position = checked( m_position + read );

      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      m_innerStream.Write( buffer, offset, count );
      m_position = checked( m_position + count );
    }

    protected override void Dispose( bool disposing )
    {
      try
      {
        // A transient stream leaves the inner stream open. Either way, the finally block clears
        // the reference, so later calls throw ObjectDisposedException.
        if( disposing && ( m_innerStream != null ) && !m_transient )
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
        throw new ObjectDisposedException( "PositionedStream" );
    }

    private Stream m_innerStream;
    private long m_position;
    private bool m_transient;
  }
}
