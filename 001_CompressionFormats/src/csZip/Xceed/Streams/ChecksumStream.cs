/*
 * Computes a running checksum over the bytes that pass through it in either direction: Read and
 * Write forward to the inner stream and then fold the same bytes into m_checksum, with Adler-32 or
 * with the table-driven CRC-32 that the static methods also expose. With an expected checksum,
 * reading to the end of data compares the two and throws on a mismatch. Closing also closes the
 * inner stream unless Transient is set.
 */
using System;
using System.IO;
using Xceed.Compression.CompressionEngine.Managed;

namespace Xceed.Utils.Streams
{
  /// <summary>
  /// A pass-through stream computing the CRC-32 or the Adler-32 checksum of the data read from
  /// or written to its inner stream. The checksum stays readable once the stream is closed.
  /// </summary>
  internal class ChecksumStream : Stream, ITransientStream, IPassThroughStream
  {
    public ChecksumStream( Stream inner, ChecksumType checksumType )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_innerStream = inner;
      m_checksumType = checksumType;

      // Adler-32 starts at 1, CRC-32 at 0.
      m_checksum = ( checksumType == ChecksumType.Adler32 ) ? 1u : 0u;
    }

    /// <summary>
    /// Initializes a ChecksumStream that, once all the data is read, checks the checksum of the
    /// data read against the expected one.
    /// </summary>
    public ChecksumStream( Stream inner, ChecksumType checksumType, int expectedChecksum )
      : this( inner, checksumType )
    {
      m_expectedChecksum = expectedChecksum;
      // The comparison happens only when a Read reaches the end of data; a stream closed before
      // then never compares.
      m_verifyChecksum = true;
    }

    public int Checksum
    {
      get
      {
        // The unsigned register is cast unchecked, so 0xFFFFFFFF reads as -1; this is the same
        // bit-for-bit comparison Read makes against m_expectedChecksum.
        return ( int )m_checksum;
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

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    #region Static checksum methods

    /// <summary>
    /// Updates a running CRC-32 (as zip and gzip compute it, starting at 0) with count bytes of buffer.
    /// </summary>
    public static int CalculateCrc32( byte[] buffer, int offset, int count, int crc32 )
    {
      return ( int )ChecksumStream.CalculateCrc32( buffer, offset, count, ( uint )crc32 );
    }

    public static uint CalculateCrc32( byte[] buffer, int offset, int count, uint crc32 )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      // Inverting on entry and on exit lets calls chain: passing one result as crc32 to the next
      // gives the CRC of the joined data. With no bytes, 0 comes back as 0 (~0 is 0xFFFFFFFF,
      // which is inverted back to 0).
      uint crc = ~crc32;
      int end = offset + count;

      for( int i = offset; i < end; i++ )
      {
        // The low eight bits of the register XOR the byte pick a table entry, and the register
        // shifts right by one byte.
        crc = m_crc32Table[ ( crc ^ buffer[ i ] ) & 0xff ] ^ ( crc >> 8 );
      }

      return ~crc;
    }

    /// <summary>
    /// Updates a CRC-32 register with one value, without the pre and post conditioning of
    /// CalculateCrc32 (the update of the ZipCrypto keys).
    /// </summary>
    public static uint UniqueCrc32( uint crc32, uint value )
    {
      return m_crc32Table[ ( crc32 ^ value ) & 0xff ] ^ ( crc32 >> 8 );
    }

    #endregion

    #region Stream implementation

    public override bool CanRead
    {
      get
      {
        // Returns false once closed, since Dispose clears m_innerStream.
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
        // This is the inner stream's position, not a count of the bytes that passed through this
        // stream.
        return m_innerStream.Position;
      }
      set
      {
        throw new NotSupportedException( "The ChecksumStream class does not support seeking." );
      }
    }

    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "The ChecksumStream class does not support seeking." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "The ChecksumStream class does not support seeking." );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      int bytesRead = m_innerStream.Read( buffer, offset, count );

      if( bytesRead > 0 )
      {
        // Only the bytes actually filled are added, never the requested count.
        this.Update( buffer, offset, bytesRead );
      }
      else if( ( count > 0 ) && m_verifyChecksum && ( ( int )m_checksum != m_expectedChecksum ) )
      {
        // An empty result for a non-empty request counts as the end of data; a zero-count Read
        // never triggers the comparison.
        throw new IOException( "The checksum of the data read differs from the expected checksum." );
      }

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      m_innerStream.Write( buffer, offset, count );
      // The inner write comes first, so an exception there leaves the checksum without these
      // bytes.
      this.Update( buffer, offset, count );
    }

    protected override void Dispose( bool disposing )
    {
      if( m_innerStream != null )
      {
        if( disposing && !m_transient )
          m_innerStream.Close();

        // Clearing the reference marks the stream as closed for CheckIfDisposed and makes a second
        // Dispose skip the close; m_checksum is kept.
        m_innerStream = null;
      }

      base.Dispose( disposing );
    }

    #endregion

    private void Update( byte[] buffer, int offset, int count )
    {
      if( m_checksumType == ChecksumType.Adler32 )
      {
        m_checksum = XZLib.Adler32( m_checksum, buffer, ( uint )offset, ( uint )count );
      }
      else
      {
        m_checksum = ChecksumStream.CalculateCrc32( buffer, offset, count, m_checksum );
      }
    }

    private void CheckIfDisposed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "ChecksumStream", "Cannot access a stream once it has been closed." );
    }

    private static uint[] CreateCrc32Table()
    {
      uint[] table = new uint[ 256 ];

      for( uint n = 0; n < 256; n++ )
      {
        uint c = n;

        for( int k = 0; k < 8; k++ )
        {
          // Each byte value goes through eight shift steps, and the polynomial in reflected form
          // is XORed in whenever the bit shifted out is 1.
          c = ( ( c & 1 ) != 0 ) ? ( 0xedb88320 ^ ( c >> 1 ) ) : ( c >> 1 );
        }

        table[ n ] = c;
      }

      return table;
    }

    /// <summary>
    /// Built once when the type is initialized and shared by all instances and by the static CRC
    /// methods.
    /// </summary>
    private static readonly uint[] m_crc32Table = ChecksumStream.CreateCrc32Table();

    private Stream m_innerStream;
    private ChecksumType m_checksumType;
    private uint m_checksum;
    private bool m_verifyChecksum;
    private int m_expectedChecksum;
    private bool m_transient;
  }
}
