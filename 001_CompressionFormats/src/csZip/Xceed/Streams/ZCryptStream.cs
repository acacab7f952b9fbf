/*
 * Wraps a stream so that data written through it is encrypted with ZCrypt and data read through it
 * is decrypted, both in place in the caller's buffer. The mode is fixed at construction:
 * decrypting reads and checks the 12-byte header from the inner stream at once, while encrypting
 * generates the header and holds it until the first Write, or until disposal when forced. Seek,
 * Position, Length and SetLength pass straight through without touching the cipher state, which
 * only advances as bytes are read or written.
 */
using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  internal class ZCryptStream : Stream
  {
    //Methods****************************************************************

    // For restrictions, the file header is written
    // when the first call to Write() occurs instead of at the end of construction.
    // At the end of construction, many properties will still have not been
    // set and won't be set until the Write().

    private ZCryptStream()
    {
    }

    ~ZCryptStream()
    {
      Dispose( false );
    }

    /// <summary>
    /// Passes forceWriteHeader as false, so an encrypting stream that never receives a Write emits
    /// no header at all.
    /// </summary>
    public ZCryptStream( Stream inner, string password, long userSeed, bool encrypt )
      : this( inner, password, userSeed, encrypt, false )
    {
    }

    /// <summary>
    /// forceWriteHeader makes Dispose write the pending header when no Write has happened, for
    /// example for empty content.
    /// </summary>
    public ZCryptStream( Stream inner, string password, long userSeed, bool encrypt, bool forceWriteHeader )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      if( password == null )
        throw new ArgumentNullException( "password" );

      if( password.Length == 0 )
        throw new ArgumentException( "The password is an empty string.", "password" );

      // Stays empty on the decrypting side, which makes both header writes skip; only the
      // encrypting constructor replaces it.
      m_header = new byte[ 0 ];
      m_forceWriteHeader = forceWriteHeader;
      m_innerStream = inner;

      if( encrypt )
      {
        m_zcrypt = new ZCrypt( password, userSeed, out m_header );
      }
      else
      {
        // Consumes the header from the inner stream right away, so that stream must be positioned
        // at its start; a wrong password throws ZCryptException here.
        m_zcrypt = new ZCrypt( inner, password, userSeed );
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

    /// <summary>
    /// When true, disposal leaves the inner stream open for the caller.
    /// </summary>
    public bool Transient
    {
      get
      {
        this.CheckIfDisposed();
        return m_transient;
      }

      set
      {
        this.CheckIfDisposed();
        m_transient = value;
      }
    }

    /// <summary>
    /// Explicit disposal writes a forced pending header, flushes, ignores any failure in those two
    /// steps, then closes the inner stream unless Transient is set. The finalizer path touches no
    /// other object and only drops the reference.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( !m_disposed )
      {
        if( disposing )
        {
          try
          {
            if( m_forceWriteHeader && !m_headerWritten && ( m_header.Length > 0 ) )
            {
              m_innerStream.Write( m_header, 0, m_header.Length );
              m_headerWritten = true;
            }

            this.Flush();
          }
          catch
          {
            // Making this code safe in case the Flush() method or something
            // else fails during the destruction process.
          }

          if( !m_transient )
            m_innerStream.Close();
        }

        // Helps garbage collection.
        m_innerStream = null;

        m_disposed = true;
      }
    }

    private void CheckIfDisposed()
    {
      if( this.m_disposed )
        throw new ObjectDisposedException( "ZCryptStream", "Cannot access a stream once it has been closed." );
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

      if( !this.CanRead )
      {
        throw new NotSupportedException( "The stream does not support reading." );
      }

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count cannot be less than zero." );

      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count exceeds the buffer's remaining length after offset." );

      // Decryption covers only the count actually returned, so short reads keep the key state
      // aligned with the bytes delivered.
      int bytesRead = m_innerStream.Read( buffer, offset, count );

      if( bytesRead != 0 )
      {
        m_zcrypt.Decrypt( buffer, offset, bytesRead );
      }

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( !this.CanWrite )
      {
        throw new NotSupportedException( "The stream does not support writing." );
      }

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset cannot be less than zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count cannot be less than zero." );

      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count exceeds the buffer's remaining length after offset." );

      // The header goes out once, just before the first encrypted bytes, in the order the reading
      // side's header check expects.
      if( !m_headerWritten && ( m_header.Length > 0 ) )
      {
        m_innerStream.Write( m_header, 0, m_header.Length );
        m_headerWritten = true;
      }

      // Crypt overwrites the caller's buffer with ciphertext before it is written, so the caller's
      // plaintext in that range is gone after this call.
      m_zcrypt.Crypt( buffer, offset, count );
      m_innerStream.Write( buffer, offset, count );
    }

    //Members ****************************************************************
    private bool m_disposed = false;

    private Stream m_innerStream;
    private ZCrypt m_zcrypt;

    private bool m_transient = false;

    private byte[] m_header;
    private bool m_forceWriteHeader;
    private bool m_headerWritten = false;
  }
}
