/*
 * Lets a reader skip ahead in a stream that cannot seek. It counts the bytes it reads and reaches
 * a later position by reading and throwing away the bytes in between, so Position stays correct
 * without calling the inner stream's Position.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Wraps a stream that cannot seek and accepts forward seeks by reading and
  // discarding the bytes in between. CanSeek stays false.
  internal class ForwardSeekableStream : Stream, IPassThroughStream
  {
    public ForwardSeekableStream( Stream innerStream )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_innerStream = innerStream;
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
        throw new NotSupportedException( "The length of the stream is not known." );
      }
    }

    /// <summary>
    /// Counts only the bytes that went through this wrapper, starting at 0 whatever the inner
    /// stream's own position is.
    /// </summary>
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

      if( origin == SeekOrigin.Begin )
        target = offset;
      else if( origin == SeekOrigin.Current )
        target = checked( m_position + offset );
      else
        throw new NotSupportedException( "The stream cannot seek from its end." );

      // A target before the bytes already consumed cannot be reached, because they were not kept.
      // Seeking to the current position reads nothing.
      if( target < m_position )
        throw new NotSupportedException( "The stream can only seek forward." );

      byte[] buffer = new byte[ 8192 ];

      while( m_position < target )
      {
        // A skip of 20000 bytes takes reads of 8192, 8192 and 3616, or more reads if the inner
        // stream returns less each time.
        int count = ( int )Math.Min( buffer.Length, target - m_position );
        int read = m_innerStream.Read( buffer, 0, count );

        // Bytes read before the end stay counted, so Position shows how far the skip got.
        if( read == 0 )
          throw new EndOfStreamException( "The end of the stream was reached while seeking forward." );

        m_position += read;
      }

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
      // Every byte read must pass through here so that later seeks start from the right place.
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
        throw new ObjectDisposedException( "ForwardSeekableStream" );
    }

    private Stream m_innerStream;
    private long m_position;
  }
}
