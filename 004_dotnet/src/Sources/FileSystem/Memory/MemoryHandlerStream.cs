/*
 * Wraps a MemoryStream so a caller can read, write or seek it only as far as the two flags given
 * at construction allow. Disposal only drops the reference to the MemoryStream, so the stream
 * itself is never disposed here and stays usable by whoever else holds it. From then on, every
 * member except the Can* properties throws ObjectDisposedException through CheckIfClosed. The
 * first disposal made with disposing true raises ClosingStream, so the owner can tell the stream
 * is closed.
 */
using System;
using System.IO;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The stream handed out by a memory file to read or write its content. Closing it leaves the
  /// content in place and tells the file, through ClosingStream, that it is no longer open.
  /// </summary>
  internal class MemoryHandlerStream : Stream
  {
    public MemoryHandlerStream( MemoryStream innerStream, bool canRead, bool canWrite )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_innerStream = innerStream;
      m_canRead = canRead;
      m_canWrite = canWrite;
    }

    public event EventHandler ClosingStream;

    /// <summary>
    /// After disposal all three Can* properties return false instead of throwing, unlike the other
    /// members.
    /// </summary>
    public override bool CanRead
    {
      get
      {
        return ( m_innerStream != null ) && m_canRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return ( m_innerStream != null );
      }
    }

    public override bool CanWrite
    {
      get
      {
        return ( m_innerStream != null ) && m_canWrite;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfClosed();
        return m_innerStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfClosed();
        return m_innerStream.Position;
      }
      set
      {
        this.CheckIfClosed();
        m_innerStream.Position = value;
      }
    }

    /// <summary>
    /// Writes go straight into the MemoryStream, so there is nothing to push; the call only fails
    /// once closed.
    /// </summary>
    public override void Flush()
    {
      this.CheckIfClosed();
    }

    /// <summary>
    /// Seeking and setting Position are not gated by either flag, so a read-only or write-only
    /// stream can still move.
    /// </summary>
    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfClosed();
      return m_innerStream.Seek( offset, origin );
    }

    /// <summary>
    /// Changing the length alters the content, so it needs the write flag just as Write does.
    /// </summary>
    public override void SetLength( long value )
    {
      this.CheckIfClosed();

      if( !m_canWrite )
        throw new NotSupportedException( "The stream does not support writing." );

      m_innerStream.SetLength( value );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfClosed();

      if( !m_canRead )
        throw new NotSupportedException( "The stream does not support reading." );

      return m_innerStream.Read( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfClosed();

      if( !m_canWrite )
        throw new NotSupportedException( "The stream does not support writing." );

      m_innerStream.Write( buffer, offset, count );
    }

    /// <summary>
    /// The null check makes repeated disposal harmless: the event fires at most once, while
    /// base.Dispose runs on every call.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( m_innerStream != null )
      {
        // Clearing the field before raising the event means a handler that touches this stream
        // finds it closed. A handler that disposes it again does not raise the event twice.
        m_innerStream = null;

        if( disposing && ( this.ClosingStream != null ) )
          this.ClosingStream( this, EventArgs.Empty );
      }

      base.Dispose( disposing );
    }

    private void CheckIfClosed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "MemoryHandlerStream", "Cannot access a stream once it has been closed." );
    }

    /// <summary>
    /// Null means closed; CheckIfClosed relies on this.
    /// </summary>
    private MemoryStream m_innerStream;
    private bool m_canRead;
    private bool m_canWrite;
  }
}
