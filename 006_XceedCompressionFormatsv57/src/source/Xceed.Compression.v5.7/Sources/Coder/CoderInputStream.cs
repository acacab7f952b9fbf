using System;
using System.IO;

namespace Xceed.Compression.Coder
{
  /// <summary>
  /// The compressed bytes handed to a coder that pulls its input: the bytes are appended as
  /// they come and read by the coder. Reads past the bytes given are counted in Overrun.
  /// </summary>
  internal class CoderInputStream : Stream
  {
    public CoderInputStream()
    {
      m_buffer = new byte[ 4096 ];
    }

    /// <summary>
    /// Gets the number of bytes given and not read yet.
    /// </summary>
    public int Available
    {
      get
      {
        return m_count - m_position;
      }
    }

    /// <summary>
    /// Gets the number of bytes the coder asked for past the bytes given.
    /// </summary>
    public int Overrun
    {
      get
      {
        return m_overrun;
      }
    }

    /// <summary>
    /// Appends bytes for the coder to read.
    /// </summary>
    public void Append( byte[] buffer, int offset, int count )
    {
      if( count <= 0 )
        return;

      if( m_count + count > m_buffer.Length )
      {
        int available = this.Available;

        if( available + count > m_buffer.Length )
        {
          byte[] grown = new byte[ Math.Max( m_buffer.Length * 2, available + count ) ];
          Buffer.BlockCopy( m_buffer, m_position, grown, 0, available );
          m_buffer = grown;
        }
        else
        {
          Buffer.BlockCopy( m_buffer, m_position, m_buffer, 0, available );
        }

        m_position = 0;
        m_count = available;
      }

      Buffer.BlockCopy( buffer, offset, m_buffer, m_count, count );
      m_count += count;
    }

    public override int ReadByte()
    {
      if( m_position < m_count )
        return m_buffer[ m_position++ ];

      m_overrun++;
      return -1;
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int readCount = Math.Min( count, this.Available );

      Buffer.BlockCopy( m_buffer, m_position, buffer, offset, readCount );
      m_position += readCount;

      if( readCount < count )
        m_overrun += count - readCount;

      return readCount;
    }

    public override bool CanRead
    {
      get
      {
        return true;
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
        throw new NotSupportedException();
      }
    }

    public override long Position
    {
      get
      {
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    public override void Flush()
    {
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException();
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException();
    }

    private byte[] m_buffer;
    private int m_position;
    private int m_count;
    private int m_overrun;
  }
}
