/*
 * Serves a byte buffer ahead of an inner stream as one read-only-forward stream. A single Read
 * never spans both sources, so at the boundary a caller may get fewer bytes than it asked for even
 * though the inner stream has more. Seeking, Length and Position always throw
 * NotSupportedException. Once disposed, Flush, Read and Write throw ObjectDisposedException, and
 * CanRead and CanWrite report false.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Reads the bytes of a buffer first, then those of the inner stream; writes go to the inner
  // stream, which is closed with it.
  internal class CombinedStream : Stream, IPassThroughStream
  {
    public CombinedStream( byte[] buffer, Stream innerStream )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_buffer = buffer;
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
        return ( !m_disposed ) && m_innerStream.CanRead;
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
        return ( !m_disposed ) && m_innerStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        throw new NotSupportedException( "The stream does not support seeking." );
      }
    }

    public override long Position
    {
      get
      {
        throw new NotSupportedException( "The stream does not support seeking." );
      }
      set
      {
        throw new NotSupportedException( "The stream does not support seeking." );
      }
    }

    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "The stream does not support seeking." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "The stream does not support seeking." );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      // left is the unread rest of the prefix. For example, with a 10-byte buffer and 6 bytes
      // already returned, left is 4, so a request for 8 returns 4 and the next Read goes to the
      // inner stream. An empty buffer goes straight to the inner stream.
      int left = m_buffer.Length - m_bufferPosition;

      if( left > 0 )
      {
        int read = Math.Min( left, count );

        System.Buffer.BlockCopy( m_buffer, m_bufferPosition, buffer, offset, read );
        m_bufferPosition += read;

        return read;
      }

      return m_innerStream.Read( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      m_innerStream.Write( buffer, offset, count );
    }

    protected override void Dispose( bool disposing )
    {
      try
      {
        // The inner stream is closed once, on Dispose or Close only. A finalizer call (disposing
        // false) just marks the stream disposed.
        if( ( disposing ) && ( !m_disposed ) )
          m_innerStream.Close();

        m_disposed = true;
      }
      finally
      {
        // The base cleanup runs even when closing the inner stream throws.
        base.Dispose( disposing );
      }
    }

    private void CheckIfDisposed()
    {
      if( m_disposed )
        throw new ObjectDisposedException( "CombinedStream", "Cannot access a stream once it has been closed." );
    }

    private byte[] m_buffer;
    /// <summary>
    /// Count of buffer bytes already returned; it reaches m_buffer.Length once the prefix is
    /// drained and never goes back.
    /// </summary>
    private int m_bufferPosition;
    private Stream m_innerStream;
    private bool m_disposed;
  }
}
