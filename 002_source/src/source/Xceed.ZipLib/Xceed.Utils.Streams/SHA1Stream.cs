/*
 * Feeds every byte written or read into an HMACSHA1 keyed at construction, and counts the hashed
 * bytes as Position. Write hashes first and then forwards; Read forwards and then hashes what was
 * actually read. ComputeFinalHash ends the computation once and caches the result, so repeated
 * calls return the same array. After that, any Read or Write that passes bytes throws
 * InvalidOperationException. Disposal clears and nulls the HMAC, which CheckIfDisposed treats as
 * closed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Xceed.Utils.Streams
{
  // Computes the HMAC-SHA1 of the bytes that pass through it, written or read,
  // keyed with the key given. The inner stream may be null when the bytes
  // only need to be hashed.
  internal class SHA1Stream : Stream, IPassThroughStream, ITransientStream
  {
    /// <summary>
    /// A null innerStream gives a sink that only hashes: Write succeeds and Read throws
    /// NotSupportedException.
    /// </summary>
    public SHA1Stream( Stream innerStream, byte[] key )
    {
      if( key == null )
        throw new ArgumentNullException( "key" );

      m_innerStream = innerStream;
      m_hmac = new HMACSHA1( key );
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
        return ( m_hmac != null ) && ( m_innerStream != null ) && m_innerStream.CanRead;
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
        // Without an inner stream, writing is possible until disposal, because the bytes only go
        // to the hash.
        return ( m_hmac != null ) && ( ( m_innerStream == null ) || m_innerStream.CanWrite );
      }
    }

    public override long Length
    {
      get
      {
        throw new NotSupportedException( "A SHA1Stream cannot seek." );
      }
    }

    /// <summary>
    /// Counts hashed bytes, not the inner stream's position.
    /// </summary>
    public override long Position
    {
      get
      {
        return m_position;
      }
      set
      {
        throw new NotSupportedException( "A SHA1Stream cannot seek." );
      }
    }

    // Ends the hash and returns it. No more bytes can pass afterwards.
    public byte[] ComputeFinalHash()
    {
      this.CheckIfDisposed();

      if( m_hash == null )
      {
        // An empty final block ends the HMAC over all bytes given to TransformBlock; the Hash
        // property can be read only after this.
        m_hmac.TransformFinalBlock( new byte[ 0 ], 0, 0 );
        m_hash = m_hmac.Hash;
      }

      return m_hash;
    }

    public override void Flush()
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        m_innerStream.Flush();
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( m_innerStream == null )
        throw new NotSupportedException( "There is no stream to read from." );

      int bytesRead = m_innerStream.Read( buffer, offset, count );

      // bytesRead is 0 at end of stream, and Hash ignores counts of zero or less.
      this.Hash( buffer, offset, bytesRead );

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      this.Hash( buffer, offset, count );

      if( m_innerStream != null )
        m_innerStream.Write( buffer, offset, count );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "A SHA1Stream cannot seek." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "A SHA1Stream cannot seek." );
    }

    protected override void Dispose( bool disposing )
    {
      // The null test makes disposal run once. The inner stream is closed only when disposing and
      // not transient.
      if( m_hmac != null )
      {
        if( disposing )
        {
          m_hmac.Clear();

          if( m_innerStream != null && !m_transient )
            m_innerStream.Close();
        }

        m_hmac = null;
        m_innerStream = null;
      }

      base.Dispose( disposing );
    }

    private void Hash( byte[] buffer, int offset, int count )
    {
      if( count <= 0 )
        return;

      if( m_hash != null )
        throw new InvalidOperationException( "The hash has already been computed." );

      // A null output buffer means the input is only hashed, not copied anywhere.
      m_hmac.TransformBlock( buffer, offset, count, null, 0 );
      m_position += count;
    }

    private void CheckIfDisposed()
    {
      if( m_hmac == null )
        throw new ObjectDisposedException( "SHA1Stream", "Cannot access a stream once it has been closed." );
    }

    private Stream m_innerStream;
    private HMACSHA1 m_hmac;
    private byte[] m_hash;
    private long m_position;
    private bool m_transient;
  }
}
