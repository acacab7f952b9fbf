/*
 * Wraps a stream so that each read and write is forwarded unchanged and then reported to handlers,
 * along with the user data given at construction. Read raises ReadingFromStream only when the
 * inner stream returns a positive byte count. Write raises WritingToStream only after the inner
 * write returns, so handlers see only bytes that really moved. PreventRead and PreventWrite are
 * one-way switches: each makes its Can* property false and its call throw. After disposal, Length,
 * Position, Flush, Seek, SetLength, Read and Write throw ObjectDisposedException.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Passes everything on to its inner stream and tells its handlers about the bytes read and
  // written and about its closing. Unless it is transient, closing it closes the inner stream
  // before ClosingStream is raised.
  internal class NotifyStream : Stream, ITransientStream, IPassThroughStream
  {
    /// <summary>
    /// userData is never read here; it is only copied into the argument of each event this stream
    /// raises.
    /// </summary>
    public NotifyStream( Stream innerStream, object userData )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_innerStream = innerStream;
      m_userData = userData;
    }

    #region Events

    public event ReadingFromStreamEventHandler ReadingFromStream;

    public event WritingToStreamEventHandler WritingToStream;

    public event ClosingStreamEventHandler ClosingStream;

    #endregion

    #region Public properties

    /// <summary>
    /// When true, Dispose leaves the inner stream open, so the caller keeps ownership of it. The
    /// flag is read only at disposal, so it can be set at any time before.
    /// </summary>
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
        // Once PreventRead is called, CanRead stays false even if the inner stream can read,
        // because nothing resets the flag.
        return ( !m_disposed ) && ( !m_preventRead ) && m_innerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return ( !m_disposed ) && m_innerStream.CanSeek;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return ( !m_disposed ) && ( !m_preventWrite ) && m_innerStream.CanWrite;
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

    #endregion

    #region Public methods

    public void PreventRead()
    {
      m_preventRead = true;
    }

    public void PreventWrite()
    {
      m_preventWrite = true;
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

      if( m_preventRead )
        throw new NotSupportedException( "The stream does not support reading." );

      int read = m_innerStream.Read( buffer, offset, count );

      // The handler is copied to a local so that one removed between the null test and the call
      // cannot cause a NullReferenceException.
      ReadingFromStreamEventHandler handler = this.ReadingFromStream;

      // A zero-byte read at end of stream raises no event. The arguments cover the bytes actually
      // read, buffer[offset] to buffer[offset + read - 1], not the requested count.
      if( ( handler != null ) && ( read > 0 ) )
        handler( this, new DataNotifyStreamArgs( m_userData, buffer, offset, read ) );

      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( m_preventWrite )
        throw new NotSupportedException( "The stream does not support writing." );

      // Writing before notifying means an inner write that throws raises no event.
      m_innerStream.Write( buffer, offset, count );

      WritingToStreamEventHandler handler = this.WritingToStream;

      if( ( handler != null ) && ( count > 0 ) )
        handler( this, new DataNotifyStreamArgs( m_userData, buffer, offset, count ) );
    }

    #endregion

    #region Protected methods

    protected override void Dispose( bool disposing )
    {
      try
      {
        // The m_disposed guard makes a second Dispose or Close do nothing, so the inner stream is
        // closed and ClosingStream raised at most once.
        if( ( disposing ) && ( !m_disposed ) )
        {
          if( !m_transient )
            m_innerStream.Close();

          // A handler that throws leaves the stream open.
          ClosingStreamEventHandler handler = this.ClosingStream;

          if( handler != null )
            handler( this, new NotifyStreamArgs( m_userData ) );

          m_disposed = true;
        }
      }
      finally
      {
        base.Dispose( disposing );
      }
    }

    #endregion

    #region Private methods

    private void CheckIfDisposed()
    {
      if( m_disposed )
        throw new ObjectDisposedException( "NotifyStream", "Cannot access a stream once it has been closed." );
    }

    #endregion

    #region Private fields

    private Stream m_innerStream;
    private object m_userData;
    private bool m_transient;
    private bool m_preventRead;
    private bool m_preventWrite;
    private bool m_disposed;

    #endregion
  }
}
