using System;
using System.IO;
using Xceed.Compression;
using Xceed.Utils.Exceptions;


using Xceed.Utils.Streams;

namespace Xceed.Compression.Formats
{
  /// <summary>
  /// The GZipCompressedStream allows data to be read and written using the GZip compression format.
  /// </summary>
  /// <remarks>
  /// The GZipCompressedStream is designed to facilitate reading and writing compressed data on a 
  /// <see cref="System.IO.Stream"/>.
  /// This <see cref="System.IO.Stream"/> is actually a stream decorator that provides on-the-fly 
  /// GZip compression/decompression algorithm. 
  /// </remarks>
  /// <example>
  /// This example shows how to implement the GZip compression format using the GZipCompressedStream.
  /// 
  /// <code>
  /// using System;
  /// using System.IO;
  /// using Xceed.Compression;
  /// using Xceed.Compression.Formats;
  /// 
  /// class Test
  /// {
  ///   static void Main( string[] args )
  ///   {
  ///     try
  ///     {
  ///       // Create the input buffer.
  ///       byte[] inBuffer = new byte[ 32 * 1024 ];
  /// 
  ///       // Create the output MemoryStream and the GZipCompressedStream.
  ///       MemoryStream outStream = new MemoryStream();
  ///       GZipCompressedStream gzipStream = new GZipCompressedStream( outStream );
  ///       
  ///       // Read all data from the input stream and write it to the GZipCompressedStream.
  ///       int readSize = 0;
  ///       
  ///       while( ( readSize = Console.OpenStandardInput().Read( inBuffer, 0, 
  ///         inBuffer.Length ) ) > 0 )
  ///       {
  ///         gzipStream.Write( inBuffer, 0, readSize );  
  ///       }
  /// 
  ///       gzipStream.Close();
  ///       outStream.Close();
  ///     }
  ///     catch( Exception ex )
  ///     {
  ///       Console.WriteLine( "{0}", ex.Message );
  ///     }
  ///   }
  /// }
  /// </code>
  /// </example>
  public partial class GZipCompressedStream : FormattedCompressedStream
  {
    /// <summary>
    /// Bits of the flag byte at offset 3 of the fixed header. WriteHeader sets them and ReadHeader
    /// tests them, so changing a value here changes both sides.
    /// </summary>
    private const byte IsTextFileBit = 0x01;
    private const byte HasHeaderChecksumBit = 0x02;
    private const byte HasExtraHeaderBit = 0x04;
    private const byte HasFilenameBit = 0x08;
    private const byte HasCommentBit = 0x10;
    /// <summary>
    /// The footer is a 4-byte CRC32 followed by the 4-byte uncompressed size, each in the byte
    /// order BitConverter produces.
    /// </summary>
    private const int FooterLength = 8;


    /// <summary>
    /// Reset replaces this with a fresh, unlocked instance, so a reference taken from Header
    /// earlier keeps the previous member's values.
    /// </summary>
    private GZipHeader m_gzipHeader;

    private CompressionLevel m_level;
    /// <summary>
    /// Counts uncompressed bytes that pass through Read or Write. Reset sets it back to zero, and
    /// the footer stores or checks it modulo 2^32.
    /// </summary>
    private long m_uncompressedSize;
    private bool m_enforceFormatIntegrity;
    /// <summary>
    /// Set only by ReadHeader. It is owned by m_checksumStream, which closes it, so Reset clears
    /// both together.
    /// </summary>
    private CompressedStream m_compressedStream;
    /// <summary>
    /// Used by ReadFooter to move past whatever the deflate reader left unread before the footer.
    /// </summary>
    private SlidingWindowStream m_slidingWindowStream;
    private ChecksumStream m_checksumStream;

    /// <summary>
    /// When true, a Read that hits the end of one member tries once more so the next concatenated
    /// member is read.
    /// </summary>
    private bool m_concatenateSegments;

    #region Constructors and Destructors

    #region GZipCompressedStream Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="GZipCompressedStream"/> for reading or writing 
    /// using the default compression mode and level.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    public GZipCompressedStream( Stream inner )
      : this( inner, false, false )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GZipCompressedStream"/> for reading or writing 
    /// using the default compression mode and level.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    /// <param name="concatenateSegments">If set to <b>true</b>, when the end of stream is attained, the stream will read the next segment.</param>
    public GZipCompressedStream( Stream inner, bool concatenateSegments )
      : this( inner, concatenateSegments, false )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GZipCompressedStream"/> for compression
    /// using the specified compression parameters.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    /// <param name="level">The <see name="CompressionLevel"/> to use for compression.</param>
    /// <param name="readHeader">Determines if a header is to be read and written to inner 
    /// following the compression format specifications.</param>
    public GZipCompressedStream( Stream inner, CompressionLevel level, bool readHeader )
      : this( inner, level, readHeader, true )
    {
    }
    #endregion 

    #endregion

    #region Properties

    /// <summary>
    /// Gets the header information of the GZip stream.
    /// </summary>
    public GZipHeader Header
    {
      get
      {
        return m_gzipHeader;
      }
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Compresses a buffer of bytes using the GZip algorithm.
    /// </summary>
    /// <param name="buffer">The buffer to be compressed.</param>
    /// <returns>A new byte array containing the compressed data.</returns>
    static public byte[] Compress( byte[] buffer )
    {
      // Checked here because buffer.Length is read before the full overload gets to validate.
      if( buffer == null )
      {
        throw new ArgumentNullException( "buffer" );
      }

      return Compress( buffer, 0, buffer.Length, CompressionLevel.Highest );
    }

    /// <summary>
    /// Compresses a buffer of bytes using the GZip algorithm.
    /// </summary>
    /// <param name="buffer">The buffer to be compressed.</param>
    /// <param name="level">The <see name="CompressionLevel"/> to be used for compression.</param>
    /// <returns>A new byte array containing the compressed data.</returns>
    static public byte[] Compress( byte[] buffer, CompressionLevel level )
    {
      if( buffer == null )
      {
        throw new ArgumentNullException( "buffer" );
      }

      return Compress( buffer, 0, buffer.Length, level );
    }

    /// <summary>
    /// Compresses a buffer of bytes using the Deflate algorithm.
    /// </summary>
    /// <param name="buffer">The buffer containing the data to be compressed.</param>
    /// <param name="offset">The offset inside the buffer to start compression at.</param>
    /// <param name="count">The number of bytes to compress.</param>
    /// <param name="level">The <see name="CompressionLevel"/> to be used for compression.</param>
    /// <returns>A new byte array containing the compressed data.</returns>
    static public byte[] Compress( byte[] buffer, int offset, int count, CompressionLevel level )
    {
      // Validate the buffer arguments.
      if( buffer == null )
      {
        throw new ArgumentNullException( "buffer" );
      }

      if( offset < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset,
          "The offset parameter cannot be less than zero." );
      }

      if( count < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count parameter cannot be less than zero." );
      }

      // Written as a subtraction so that offset + count cannot overflow. Because offset is already
      // non-negative, an offset past the end makes the right side negative and throws.
      if( count > ( buffer.Length - offset ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count parameter exceeds the buffer's remaining length after offset." );
      }

      // ToArray is called after the using block has disposed the GZip stream, so anything written
      // on disposal is included.
      MemoryStream outStream = new MemoryStream();

      using( GZipCompressedStream compressedStream =
        new GZipCompressedStream( outStream, level ) )
      {
        compressedStream.Write( buffer, offset, count );
        compressedStream.Transient = true;
      }

      return outStream.ToArray();
    }


    /// <summary>
    /// Decompresses a buffer of bytes using the GZip algorithm.
    /// </summary>
    /// <param name="buffer">The buffer to be decompressed.</param>
    /// <returns>A new byte array containing the decompressed data.</returns>
    static public byte[] Decompress( byte[] buffer )
    {
      // Checked here because buffer.Length is read before the full overload validates.
      if( buffer == null )
      {
        throw new ArgumentNullException( "buffer" );
      }

      return Decompress( buffer, 0, buffer.Length );
    }


    /// <summary>
    /// Decompresses a buffer of bytes using the GZip algorithm.
    /// </summary>
    /// <param name="buffer">The buffer containing the data to be decompressed.</param>
    /// <param name="offset">The offset inside the buffer to start decompression at.</param>
    /// <param name="count">The number of bytes to decompress.</param>
    /// <returns>A new byte array containing the decompressed data.</returns>
    static public byte[] Decompress( byte[] buffer, int offset, int count )
    {
      // Validate the buffer arguments.
      if( buffer == null )
      {
        throw new ArgumentNullException( "buffer" );
      }

      if( offset < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset,
          "The offset parameter cannot be less than zero." );
      }

      if( count < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count parameter cannot be less than zero." );
      }

      if( count > ( buffer.Length - offset ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count parameter exceeds the buffer's remaining length after offset." );
      }


      byte[] outBuffer = new byte[ 0 ];

      // This MemoryStream constructor wraps the given range of the caller's array instead of
      // copying it.
      using( MemoryStream inStream = new MemoryStream( buffer, offset, count ) )
      using( MemoryStream outStream = new MemoryStream() )
      {
        // The single-argument constructor leaves concatenateSegments false, so reading stops at
        // the end of the first member.
        using( GZipCompressedStream compressedStream = 
          new GZipCompressedStream( inStream ) )
        {
          // The chunk size only bounds each copy. Any positive size gives the same output.
          byte[] tmpBuffer = new byte[ 32768 ];
          int readSize = 0;

          while( ( readSize = compressedStream.Read( tmpBuffer, 0,
            tmpBuffer.Length ) ) > 0 )
          {
            outStream.Write( tmpBuffer, 0, readSize );
          }
        }
        
        outBuffer = outStream.ToArray();
      }

      return outBuffer;
    }

    #endregion

    #region FormattedCompressedStream Overrides

    #region public override int Read( byte[], int, int )
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="Read"]/*' />
    public override int Read( byte[] buffer, int offset, int count )
    {
      // Only bytes actually returned are counted, so the size check in ReadFooter matches what the
      // caller received.
      int bytesRead = base.Read( buffer, offset, count );
      m_uncompressedSize += bytesRead;

      // There is a single retry per call. If the second read also returns zero, that is the real
      // end of the input.
      if( ( bytesRead <= 0 ) && ( m_concatenateSegments ) )
      {
        bytesRead = base.Read( buffer, offset, count );
        m_uncompressedSize += bytesRead;
      }

      return bytesRead;
    }
    #endregion

    #region public override void Write( byte[], int, int )
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="Write"]/*' />
    public override void Write( byte[] buffer, int offset, int count )
    {
      // Counts the caller's uncompressed bytes, not the compressed output. WriteFooter uses this
      // count both for the size field and to detect that nothing was written.
      base.Write( buffer, offset, count );
      m_uncompressedSize += count;
    }
    #endregion
    
    #region protected override void Reset()
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="Reset"]/*' />
    protected override void Reset()
    {
      // Each field is nulled after closing so that a second Reset does not close the same stream
      // again.
      if( m_checksumStream != null )
      {
        m_checksumStream.Close();
        m_checksumStream = null;

        // The m_compressedStream is closed at the same time, no need to close it explicitly.
        m_compressedStream = null;
      }

      if( m_compressedStream != null )
      {
        m_compressedStream.Close();
        m_compressedStream = null;
      }

      m_uncompressedSize = 0;

      // A new header is needed because the previous one was locked when its header was read or
      // written.
      m_gzipHeader = new GZipHeader();

      base.Reset();
    }
    #endregion

    #region protected override Stream ReadHeader( Stream )
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="ReadHeader"]/*' />
    protected override Stream ReadHeader( Stream stream )
    {
      byte[] buffer = null;

      bool hasExtraHeader = false;
      bool hasFilename = false;
      bool hasComment = false;

      int crc32HeaderChecksum = 0;

      // The reader is closed in the finally block, but stream is still used afterward for the
      // deflate data, hence the wrapper.
      BinaryReader reader = new BinaryReader( new TransientStream(
        stream ) );

      try
      {
        // Fixed part: signature, method, flags, 4-byte time, extra flags and OS byte. ReadBytes
        // returns fewer bytes at end of stream instead of throwing.
        buffer = reader.ReadBytes( 10 );

        // With empty input, no checksum stream or m_compressedStream is created and the header
        // stays unlocked. ReadFooter then skips its checks because m_compressedStream is null.
        if( ( buffer == null ) || ( buffer.Length == 0 ) )
        {
          // No header to read, let the compression algorithm manage this
          // problem and return normally using the currently set stream.
          return new TransientStream( stream );
        }

        // Between 1 and 9 bytes means a truncated header.
        if( buffer.Length != 10 )
        {
          // There was a header but not all the header could be read.
          throw new IOException( 
            "There is not enough data in the stream." );
        }

        // The two GZip signature bytes.
        if( ( buffer[ 0 ] != 0x1f ) || ( buffer[ 1 ] != 0x8b ) )
        {
          throw new IOException( 
            "The compressed data contains an invalid header signature." );
        }

        // 8 is the deflate method. Other methods raise NotSupportedException rather than
        // IOException, so callers can tell an unsupported file from a corrupt one.
        if( buffer[ 2 ] != 0x08 )
        {
          throw new NotSupportedException( 
            "An attempt was made to use an unsupported compression method. " + 
            "Only Deflate is supported by the GZipCompressedStream." );
        }

        m_gzipHeader.IsTextFile = ( buffer[ 3 ] & IsTextFileBit ) != 0;
        m_gzipHeader.HasHeaderChecksum = ( buffer[ 3 ] & HasHeaderChecksumBit ) != 0;

        // Note that the value of ExtraHeader cannot be directly set
        // in the Header object because the Header is locked
        // against modification once data has been written.
        hasExtraHeader = ( buffer[ 3 ] & HasExtraHeaderBit ) != 0;
        hasFilename = ( buffer[ 3 ] & HasFilenameBit ) != 0;
        hasComment = ( buffer[ 3 ] & HasCommentBit ) != 0;

        // The multiplication is done in long. The largest uint gives about 4.3e16 ticks, well
        // within range. Example: a stored value of 1 gives 10000000 + 116444736000000000 ticks. A
        // stored 0 is not special-cased.
        uint fileTime = BitConverter.ToUInt32( buffer, 4 );

        // We're converting a Unix timestamp, measured from January 1st, 1970, in seconds, to
        // a Windows timestamp, measured from January 1st, 1601, in ticks (0.1 microseconds).
        // There are 11644473600 seconds from January 1st 1601 to January 1st 1970.
        // There are 10000000 ticks per second.
        long fileTimeTicks = ( fileTime * ( 10000000L ) ) + 
          116444736000000000L;

        m_gzipHeader.LastWriteDateTime = DateTime.FromFileTime(
          fileTimeTicks ).ToLocalTime();

        // We're not using the buffer[9] value since it informs us of the
        // operating system under wich was created the stream.

        if( m_gzipHeader.HasHeaderChecksum )
        {
          // The header CRC runs over every header byte in the order read, starting with these 10.
          // Each later field adds to the same running value.
          crc32HeaderChecksum = ChecksumStream.CalculateCrc32( buffer, 0, 
            buffer.Length, crc32HeaderChecksum ); 
        }

        // An extra header is read if needed and the member ExtraHeader is set accordingly.
        // The ExtraHeader member cannot be set before writing to the stream since the
        // header cannot be modified once written.
        m_gzipHeader.ExtraHeader = null;

        // Assigning null above leaves an empty array through the setter, so an absent or
        // zero-length extra field reads back as empty.
        if( hasExtraHeader == true )
        {
          ushort extraHeaderLength = reader.ReadUInt16();

          if( extraHeaderLength > 0 )
          {
            m_gzipHeader.ExtraHeader = reader.ReadBytes( ( int )extraHeaderLength );
          }

          if( m_gzipHeader.HasHeaderChecksum )
          {
            // The reader consumed the length as a ushort, so it is turned back into two bytes for
            // the CRC.
            byte[] extralLengthBuffer = BitConverter.GetBytes( extraHeaderLength );

            crc32HeaderChecksum = ChecksumStream.CalculateCrc32( extralLengthBuffer, 0,
              extralLengthBuffer.Length, crc32HeaderChecksum );

            if( extraHeaderLength > 0 )
            {
              crc32HeaderChecksum = ChecksumStream.CalculateCrc32( m_gzipHeader.ExtraHeader, 0,
                ( int )extraHeaderLength, crc32HeaderChecksum );
            }
          }
        }

        // A filename is read if needed and the member FileName is set accordingly.
        m_gzipHeader.FileName = string.Empty;

        if( hasFilename == true )
        {
          MemoryStream stringData = new MemoryStream();

          try
          {
            byte characterData = 0x00;

            // Reads up to the zero terminator, which is not kept. If the field is unterminated,
            // ReadByte throws EndOfStreamException.
            while( ( characterData = reader.ReadByte() ) != 0x00 )
            {
              stringData.WriteByte( characterData );
            }

            byte[] stringDataBuffer = stringData.ToArray();

            // Don't forget to store the delimiter in a new buffer. The delimiter
            // is required in the checksum calculation but doesn't belong in
            // the actual string data.
            byte[] extendedBuffer = new byte[ stringDataBuffer.Length + 1 ];
            // The last byte of extendedBuffer stays 0 from allocation, which recreates the
            // terminator.
            stringDataBuffer.CopyTo( extendedBuffer, 0 );

            if( m_gzipHeader.HasHeaderChecksum )
            {
              crc32HeaderChecksum = ChecksumStream.CalculateCrc32( extendedBuffer, 0,
                extendedBuffer.Length, crc32HeaderChecksum );
            }

            // The actual FileName is extracted afterward using the right encoding,
            // thus the checksum calculation is performed separately on the actual
            // bytes resulting from the stream's enconding.
            System.Text.Encoding filenameEncoding = 
              System.Text.Encoding.Default;
            
            // Decoding must use the same encoding as WriteHeader, otherwise non-ASCII names will
            // not round-trip.
            m_gzipHeader.FileName = filenameEncoding.GetString( 
              stringDataBuffer, 0, stringDataBuffer.Length );
          }
          finally
          {
            if( stringData != null )
            {
              stringData.Close();
            }
          }
        }

        // A comment is read if needed and the member Comment is set accordingly.
        m_gzipHeader.Comment = string.Empty;

        if( hasComment == true )
        {
          MemoryStream stringData = new MemoryStream();

          try
          {
            byte characterData = 0x00;

            while( ( characterData = reader.ReadByte() ) != 0x00 )
            {
              stringData.WriteByte( characterData );
            }

            byte[] stringDataBuffer = stringData.ToArray();

            // Don't forget to store the delimiter in a new buffer. The delimiter
            // is required in the checksum calculation but doesn't belong in
            // the actual string data.
            byte[] extendedBuffer = new byte[ stringDataBuffer.Length + 1 ];
            stringDataBuffer.CopyTo( extendedBuffer, 0 );

            if( m_gzipHeader.HasHeaderChecksum )
            {
              crc32HeaderChecksum = ChecksumStream.CalculateCrc32( extendedBuffer,
                0, extendedBuffer.Length, crc32HeaderChecksum );
            }

            // The actual Comment is extracted afterward using the right encoding,
            // thus the checksum calculation is performed separately on the actual
            // bytes resulting from the stream's enconding.
            System.Text.Encoding commentEncoding =
              System.Text.Encoding.Default;

            m_gzipHeader.Comment = commentEncoding.GetString( 
              stringDataBuffer, 0, stringDataBuffer.Length );
          }
          finally
          {
            if( stringData != null )
            {
              stringData.Close();
            }
          }
        }

        if( m_gzipHeader.HasHeaderChecksum )
        {
          // The low 16 bits of the CRC are tried first, then high XOR low. Example: for CRC
          // 0x12345678 the accepted values are 0x5678 and 0x444C.
          ushort headerChecksumLow = ( ushort )( crc32HeaderChecksum & 0xffff );

          ushort readHeaderChecksum = reader.ReadUInt16();

          if( readHeaderChecksum != headerChecksumLow )
          {
            ushort headerChecksumHigh = ( ushort )( ( crc32HeaderChecksum >> 16 ) ^
              ( crc32HeaderChecksum & 0xffff ) );

            if( readHeaderChecksum != headerChecksumHigh )
            {
              throw new IOException( 
                "The compressed data contains an invalid header checksum." );
            }
          }
        }
      }
      finally
      {
        // Runs on every path, including the early return for empty input.
        reader.Close();
      }

      // This prevents further changes in the header.
      m_gzipHeader.Lock();

      m_compressedStream = new CompressedStream( stream, CompressionMethod.Deflated, 
        ( CompressionLevel )m_level + 128, m_enforceFormatIntegrity );

      // Transient the CompressedStream since the ChecksumStream manages its disposal.
      m_compressedStream.Transient = true;
      
      // Every decompressed byte passes through this CRC, which ReadFooter compares with the stored
      // value.
      m_checksumStream = new ChecksumStream( m_compressedStream, ChecksumType.CRC32 );

      return m_checksumStream;
    }
    #endregion

    #region protected override Stream WriteHeader( Stream )
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="WriteHeader"]/*' />
    protected override Stream WriteHeader( Stream stream )
    {
      // Allocation zero-fills the array, so any byte not set below is written as 0.
      byte[] buffer = new byte[ 10 ];

      bool hasExtraHeader = false;
      bool hasFilename = false;
      bool hasComment = false;

      int crc32HeaderChecksum = 0;

      BinaryWriter writer = new BinaryWriter( new TransientStream( stream ) );

      try
      {
        buffer[ 0 ] = 0x1f;
        buffer[ 1 ] = 0x8b;
        buffer[ 2 ] = 0x08;

        // ExtraHeader, FileName and Comment are never null, because GZipHeader replaces null with
        // empty values, so their Length can be read directly.
        buffer[ 3 ] = 0x00;
        if( m_gzipHeader.IsTextFile )
        {
          buffer[ 3 ] |= IsTextFileBit;
        }

        if( m_gzipHeader.HasHeaderChecksum )
        {
          buffer[ 3 ] |= HasHeaderChecksumBit;
        }

        // The extra header should have a length of more than 0 for the
        // extra header to be stored in the stream.
        if( m_gzipHeader.ExtraHeader.Length > 0 )
        {
          hasExtraHeader = true;
          buffer[ 3 ] |= HasExtraHeaderBit;
        }

        // The filename should have a length of more than 0 for the
        // filename to be stored in the stream.
        if( m_gzipHeader.FileName.Length > 0 )
        {
          hasFilename = true;
          buffer[ 3 ] |= HasFilenameBit;
        }

        // The comment should have a length of more than 0 for the
        // comment to be stored in the stream.
        if( m_gzipHeader.Comment.Length > 0 )
        {
          hasComment = true;
          buffer[ 3 ] |= HasCommentBit;
        }

        // We're converting a Windows timestamp, measured from January 1st, 1601, in ticks (0.1 microseconds),
        // to a Unix timestamp, measured from January 1st, 1970, in seconds.
        // There are 11644473600 seconds from January 1st 1601 to January 1st 1970.
        // There are 10000000 ticks per second.

        DateTime lastWriteDateTimeUTC = m_gzipHeader.LastWriteDateTime.ToUniversalTime();

        // DateTime.ToFileTime() returns the number of 100-nanosecond ticks since January 1st, 1601
        // See: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/frlrfSystemDateTimeClassFromFileTimeTopic.asp
        long lastWriteTime = lastWriteDateTimeUTC.ToFileTime();

        // Example: a UTC time one second after the Unix epoch has FileTime 116444736010000000,
        // which gives 10000000 / 10000000 = 1.
        uint time = ( uint )( ( lastWriteTime - 116444736000000000L ) / ( 10000000 ) );

        byte[] timeContents = BitConverter.GetBytes( time );
        timeContents.CopyTo( buffer, 4 );

        // The operating system the stream was created on is not taken into
        // consideration and is set to 0xff (unknown).
        buffer[ 9 ] = 0xff;

        // The fixed header is written first. Each optional field then follows in the order
        // ReadHeader expects: extra field, file name, comment, header CRC.
        writer.Write( buffer );

        if( m_gzipHeader.HasHeaderChecksum )
        {
          crc32HeaderChecksum = ChecksumStream.CalculateCrc32( buffer, 0, buffer.Length, 
            crc32HeaderChecksum ); 
        }

        // An extra header is written if needed.
        if( hasExtraHeader == true )
        {
          ushort extraHeaderLength = ( ushort )m_gzipHeader.ExtraHeader.Length;

          if( m_gzipHeader.HasHeaderChecksum )
          {
            byte[] extraHeaderLengthContents = BitConverter.GetBytes(
              extraHeaderLength );
            
            crc32HeaderChecksum = ChecksumStream.CalculateCrc32( 
              extraHeaderLengthContents, 0, extraHeaderLengthContents.Length,
              crc32HeaderChecksum );

            crc32HeaderChecksum = ChecksumStream.CalculateCrc32( m_gzipHeader.ExtraHeader, 
              0, extraHeaderLength, crc32HeaderChecksum );
          }

          // The length is written first as a two-byte ushort, then the bytes, matching the order
          // ReadHeader reads them.
          writer.Write( extraHeaderLength );
          writer.Write( m_gzipHeader.ExtraHeader );
        }

        // A filename is written if needed.
        if( hasFilename == true )
        {
          // The FileName contains the name of the original file, minus any directory
          // information;  excluding the drive letter, the leading backslash,
          // and the entire path; and terminated by a zero byte (0x00).
          System.Text.Encoding filenameEncoding = System.Text.Encoding.Default;

          // Must match the encoding ReadHeader uses to decode the name.
          byte[] filenameData = filenameEncoding.GetBytes( m_gzipHeader.FileName );
          // The extra byte stays 0 and serves as the terminator.
          byte[] extendedFilenameData = new byte[ filenameData.Length + 1 ];
          filenameData.CopyTo( extendedFilenameData, 0 );

          if( m_gzipHeader.HasHeaderChecksum )
          {
            crc32HeaderChecksum = ChecksumStream.CalculateCrc32( 
              extendedFilenameData, 0, extendedFilenameData.Length, crc32HeaderChecksum );
          }

          writer.Write( extendedFilenameData );
        }

        // A comment is written if needed.
        if( hasComment == true )
        {
          // The Comment, which is void of line breaks, is terminated by a  
          // zero byte (0x00).
          System.Text.Encoding commentEncoding = System.Text.Encoding.Default;

          byte[] commentData = commentEncoding.GetBytes( m_gzipHeader.Comment );
          byte[] extendedCommentData = new byte[ commentData.Length + 1 ];
          commentData.CopyTo( extendedCommentData, 0 );

          if( m_gzipHeader.HasHeaderChecksum )
          {
            crc32HeaderChecksum = ChecksumStream.CalculateCrc32( 
              extendedCommentData, 0, extendedCommentData.Length, crc32HeaderChecksum );
          }

          writer.Write( extendedCommentData );
        }

        // We assume that the crc32HeaderChecksum is a 32 bits checksum and we only
        // keep the 16 bottom bits of that checksum.
        if( m_gzipHeader.HasHeaderChecksum )
        {
          // Only the low half is written, which is the first form ReadHeader accepts.
          ushort headerChecksumLow = ( ushort )( crc32HeaderChecksum & 0xffff );

          writer.Write( headerChecksumLow );
        }
      }
      finally
      {
        // Closing the writer flushes the header bytes before the compressed data starts.
        writer.Close();
      }

      // This prevents further changes in the header.
      m_gzipHeader.Lock();

      // Not stored in a field. WriteFooter finds the ChecksumStream through InnerStream instead.
      CompressedStream compressedStream = new CompressedStream( stream,
        CompressionMethod.Deflated, ( CompressionLevel )m_level + 128,
        m_enforceFormatIntegrity );

      // Transient the CompressedStream since the ChecksumStream manages its disposal.
      compressedStream.Transient = true;

      return new ChecksumStream( compressedStream, ChecksumType.CRC32 );
    }
    #endregion

    #region protected override void ReadFooter( Stream )
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="ReadFooter"]/*' />
    protected override void ReadFooter( Stream stream )
    {
      // Null when ReadHeader found empty input, or after a Reset. In that case only Reset runs.
      if( m_compressedStream != null )
      {
        // The deflate stream does not read all data in its input stream, so we must seek forward
        // in the deflate stream's underlying input
        int remainingOffset = m_compressedStream.RemainingOffset;
        // Must happen before the footer read, or the 8 bytes would come from the wrong position.
        m_slidingWindowStream.SeekFromCurrentPosition( remainingOffset );

        int offset = 0;
        byte[] footer = new byte[ FooterLength ];
        int bytesRead; // No need to initialize in while loop

        // Read may return fewer bytes than asked, so this loops. A zero read means the footer is
        // truncated.
        while( offset < FooterLength )
        {
          bytesRead = m_slidingWindowStream.Read( footer, offset, FooterLength - offset );

          if( bytesRead == 0 )
          {
            throw new IOException( "Unexpected end of stream reached before reading the GZIP footer." );
          }

          offset += bytesRead;
        }

        // The first four bytes contain the CRC generated by the compression process.
        uint crc32 = BitConverter.ToUInt32( footer, 0 );

        ChecksumStream checksumStream = m_checksumStream;
        // Checksum is an int, so the stored uint is compared by reinterpretation; for example
        // 0xFFFFFFFF equals -1.
        if( ( int )crc32 != checksumStream.Checksum )
        {
          throw new IOException( "The calculated checksum differs from the stored checksum." );
        }

        // The second four bytes of the footer contain the size of the data after decompression.
        uint originalSize = BitConverter.ToUInt32( footer, 4 );

        // The uncompressed size should be mod 2^32 according to the GZip specifications.
        if( ( uint )( m_uncompressedSize & 0xffffffff ) != originalSize )
        {
          throw new IOException( "The calculated uncompressed size " + 
            "differs from the stored uncompressed size." );
        }
      }

      // Clears the header, streams and count so that a following member starts fresh.
      Reset();
    }
    #endregion

    #region protected override void WriteFooter( Stream )
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="WriteFooter"]/*' />
    protected override void WriteFooter( Stream stream )
    {
      // Expected to be the ChecksumStream returned by WriteHeader.
      ChecksumStream checksumStream = InnerStream as ChecksumStream;

      // Without data, no compressed data was written: the deflate data still needs its final, empty block.
      if( m_uncompressedSize == 0 )
        stream.Write( new byte[] { 0x03, 0x00 }, 0, 2 );

      // The first 4 bytes of the footer contains the checksum.
      stream.Write( BitConverter.GetBytes( ( uint )checksumStream.Checksum ), 0, 4 );

      // The checksum, contained in the last 8 bytes of the footer, is the CRC32 of the
      // uncompressed data. The second four bytes of the footer contains the size of the
      // uncompressed data stream.
      stream.Write( BitConverter.GetBytes( ( uint )( m_uncompressedSize & 0xffffffff ) ), 0, 4 );
    }
    #endregion

    #endregion
  }
}
