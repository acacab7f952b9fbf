/*
 * Wraps another stream and forwards every read, write, seek, length and flush call to it
 * unchanged, after a disposed check. Disposal, whether explicit or from the finalizer, only drops
 * the reference to the wrapped stream and never closes or flushes it, so the caller keeps
 * ownership of that stream and can go on using it after this wrapper is gone.
 */
using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  internal class TransientStream : Stream, ITransientStream, IPassThroughStream
  {
    /// <summary>
    /// Private so that every instance is built through the public constructor with a non-null inner
    /// stream.
    /// </summary>
    private TransientStream()
    {
    }

    ~TransientStream()
    {
      this.Dispose( false );
    }

    public TransientStream( Stream innerStream )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_innerStream = innerStream;
    }

    /// <summary>
    /// Always reports true; assigning true is accepted and ignored, while assigning false throws,
    /// because disposal here never closes the inner stream.
    /// </summary>
    public bool Transient
    {
      get
      {
        return true;
      }
      set
      {
        if( !value )
          throw new InvalidOperationException( "The TransientStream class does not allow the Transient property to be set to false." );
      }
    }

    /// <summary>
    /// Not guarded by the disposed check, so after disposal it returns null instead of throwing.
    /// </summary>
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
        this.CheckIfDisposed();
        return m_innerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanSeek;
      }
    }

    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Position;
      }
      set
      {
        this.CheckIfDisposed();
        m_innerStream.Position = value;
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
      return m_innerStream.Seek( offset, origin );
    }

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();
      m_innerStream.SetLength( value );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      return m_innerStream.Read( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      m_innerStream.Write( buffer, offset, count );
    }

    public override int ReadByte()
    {
      this.CheckIfDisposed();
      return m_innerStream.ReadByte();
    }

    public override void WriteByte( byte value )
    {
      this.CheckIfDisposed();
      m_innerStream.WriteByte( value );
    }

    /// <summary>
    /// Explicit and finalizer calls take the same path: the inner stream is only released, never
    /// closed, and repeat calls do nothing.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( !m_disposed )
      {
        m_innerStream = null;
        m_disposed = true;
      }
    }

    private void CheckIfDisposed()
    {
      if( this.m_disposed )
        throw new ObjectDisposedException( "TransientStream", "Cannot access a stream once it has been closed." );
    }

    private bool m_disposed = false;
    private Stream m_innerStream;
  }
}
