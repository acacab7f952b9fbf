/*
 * Buffers output in memory and accepts writes both as byte arrays and through an unmanaged pointer
 * interface. Every write and flush locks the object exposed by SynchronizingObject, so other code
 * can take the same lock to read the buffer without racing a write.
 */
using System;
using System.IO;

namespace Xceed.Compression.Coder
{
  internal class CoderOutputStream : MemoryStream, ISequentialOutStream
  {
    public CoderOutputStream( int capacity )
      : base( capacity )
    {
      m_buffer = new byte[ capacity ];
    }

    unsafe int ISequentialOutStream.Write( void* data, uint size, uint* processedSize )
    {
      // One pointer write stores at most the capacity given to the constructor. For example, with
      // capacity 4096 and size 10000, 4096 bytes are stored and reported through processedSize.
      uint writeCount = Math.Min( ( uint )m_buffer.Length, size );

      BufferUtils.memcpy( m_buffer, 0, data, writeCount );

      lock( this.SynchronizingObject )
      {
        base.Write( m_buffer, 0, ( int )writeCount );
      }

      *processedSize = writeCount;

      return 0;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      lock( this.SynchronizingObject )
      {
        base.Write( buffer, offset, count );
      }
    }

    public override void WriteByte( byte value )
    {
      lock( this.SynchronizingObject )
      {
        base.WriteByte( value );
      }
    }

    public override void Flush()
    {
      lock( this.SynchronizingObject )
      {
        base.Flush();
      }
    }

    public object SynchronizingObject
    {
      get
      {
        return m_synchronizingObject;
      }
    }

    private object m_synchronizingObject = new object();
    private byte[] m_buffer;
  }
}
