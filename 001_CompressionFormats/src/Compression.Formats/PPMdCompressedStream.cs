using System;
using System.IO;
using Xceed.Compression;
using Xceed.Compression.PPMd;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression.Formats
{
  /// <summary>
  /// The PPMdCompressedStream allows data to be read and written using the PPMd 
  /// compression format.
  /// </summary>
  /// <remarks>
  /// The PPMdCompressedStream is designed to facilitate reading and writing compressed data on a 
  /// <see cref="System.IO.Stream"/>.  This <see cref="System.IO.Stream"/> is actually a stream 
  /// decorator that provides on-the-fly PPMd compression/decompression.
  /// </remarks>
  /// <example>
  /// This example shows how to implement the PPMd compression format using the PPMdCompressedStream.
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
  ///       // Create the output MemoryStream and the PPMdCompressedStream.
  ///       MemoryStream outStream = new MemoryStream();
  ///       PPMdCompressedStream ppmdStream = new PPMdCompressedStream( outStream );
  ///       
  ///       // Read all data from the input stream and write it to the PPMdCompressedStream.
  ///       int readSize = 0;
  ///       
  ///       while( ( readSize = Console.OpenStandardInput().Read( inBuffer, 0, 
  ///         inBuffer.Length ) ) > 0 )
  ///       {
  ///         ppmdStream.Write( inBuffer, 0, readSize );  
  ///       }
  /// 
  ///       ppmdStream.Close();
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
  public class PPMdCompressedStream : FormattedCompressedStream
  {
    #region Private fields
    /// <summary>
    /// These three fields come from the constructor when writing. ReadHeader overwrites them from
    /// the stream when reading.
    /// </summary>
    private int m_allocatorSize;
    private byte m_modelOrder;
    private ModelRestorationMethod m_method;
    #endregion

    #region Constructors

    #region PPMdCompressedStream Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="PPMdCompressedStream"/> for reading or writing
    /// using the default compression mode and level.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    public PPMdCompressedStream( Stream inner )
      : this( inner, CompressionLevel.Normal )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PPMdCompressedStream"/> for reading or writing
    /// using the specified compression parameters.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param> 
    /// <param name="level">The <see name="CompressionLevel"/> to use for compression.</param>
    public PPMdCompressedStream( Stream inner, CompressionLevel level )
      : base( inner )
    {
      int allocatorSize;
      byte maximumModelOrder;
      ModelRestorationMethod modelRestorationMethod;

      // Maps one level to the allocator size, model order and restoration method used below.
      ManagedPPMdCompressor.ComputePPMdOptions( level, out allocatorSize,
        out maximumModelOrder, out modelRestorationMethod );

      this.Initialize( allocatorSize, maximumModelOrder, modelRestorationMethod );
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PPMdCompressedStream"/> for compression
    /// using the specified compression parameters.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data during compression.</param> 
    /// <param name="allocatorSize">The size of the allocator to use for dictionary storage.</param>
    /// <param name="maximumModelOrder">The maximum order of the context model.</param>
    /// <param name="modelRestorationMethod">The method to be used when the model memory is exhausted.</param>
    public PPMdCompressedStream( Stream inner, int allocatorSize,
      byte maximumModelOrder, ModelRestorationMethod modelRestorationMethod )
      : base( inner )
    {
      this.Initialize( allocatorSize, maximumModelOrder, modelRestorationMethod );
    }
    #endregion

    #region Initializer
    private void Initialize( int allocatorSize,
      byte maximumModelOrder, ModelRestorationMethod modelRestorationMethod ) 
    {
      // Every constructor passes through here, so each instance checks the license.
      Licenser.VerifyLicense();

      m_allocatorSize = allocatorSize;
      m_modelOrder = maximumModelOrder;
      m_method = modelRestorationMethod;
    }
    #endregion

    #endregion

    #region Public methods

    #region Compress methods
    /// <summary>
    /// Compresses a buffer of bytes using the PPMd algorithm.
    /// </summary>
    /// <param name="buffer">The buffer to be compressed.</param>
    /// <returns>A new byte array containing the compressed data.</returns>
    static public byte[] Compress( byte[] buffer )
    {
      return Compress( buffer, 0, buffer.Length );
    }

    /// <summary>
    /// Compresses a buffer of bytes using the PPMd algorithm.
    /// </summary>
    /// <param name="buffer">The buffer containing the data to be compressed.</param>
    /// <param name="offset">The offset inside the buffer to start compression at.</param>
    /// <param name="count">The number of bytes to compress.</param>
    /// <returns>A new byte array containing the compressed data.</returns>
    static public byte[] Compress( byte[] buffer, int offset, int count )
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


      MemoryStream outStream = new MemoryStream();
      byte[] outBuffer = null;

      try
      {
        // Always uses the Normal level of the single-argument constructor.
        using( PPMdCompressedStream compressedStream =
          new PPMdCompressedStream( outStream ) )
        {
          compressedStream.Write( buffer, offset, count );
        }

        // Read only after the using block has disposed the compressed stream, so anything it
        // writes on disposal is included.
        outBuffer = outStream.ToArray();
      }
      finally
      {
        // Closed even when compression throws.
        outStream.Close();
      }

      return outBuffer;
    }
    #endregion

    #region Decompress methods
    /// <summary>
    /// Decompresses a buffer of bytes using the PPMd algorithm.
    /// </summary>
    /// <param name="buffer">The buffer to be decompressed.</param>
    /// <returns>A new byte array containing the decompressed data.</returns>
    static public byte[] Decompress( byte[] buffer )
    {
      if( buffer == null )
      {
        throw new ArgumentNullException( "buffer" );
      }

      return Decompress( buffer, 0, buffer.Length );
    }


    /// <summary>
    /// Decompresses a buffer of bytes using the PPMd algorithm.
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

      // Wraps the caller's range read-only, without copying.
      using( MemoryStream inStream = new MemoryStream( buffer, offset, count, false ) )
      using( MemoryStream outStream = new MemoryStream() )
      {
        using( PPMdCompressedStream compressedStream = 
          new PPMdCompressedStream( inStream ) )
        {
          // The chunk size only bounds each copy.
          byte[] tmpBuffer = new byte[ 65536 ];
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

    #endregion

    #region Overridden methods from FormattedCompressedStream

    #region ReadHeader and WriteHeader methods
    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="ReadHeader"]/*' />
    protected override Stream ReadHeader( Stream stream )
    {
      ManagedPPMdDecompressor decompressor;

      // Four signature bytes plus one variant byte.
      byte[] headerMarker = new byte[ 5 ];
      int availableByte = stream.Read( headerMarker, 0, headerMarker.Length );
      int readSize;

      // Keeps reading until 5 bytes arrive or the stream ends. A first read of zero means empty
      // input and skips the loop.
      while( availableByte > 0 && availableByte < headerMarker.Length &&
        ( readSize = stream.Read( headerMarker, availableByte,
          headerMarker.Length - availableByte ) ) > 0 )
      {
        availableByte += readSize;
      }

      // Empty input takes the else branch and builds a decompressor with default settings, without
      // reading any properties.
      if( availableByte != 0 ) 
      {
        if( availableByte < headerMarker.Length ) 
        {
          throw new IOException( string.Format( 
            "Not enough data in the stream for the PPMd header. {0} bytes required, {1} read.",
            headerMarker.Length, availableByte ) );
        }

        MemoryStream memStream = new MemoryStream( headerMarker, false );
        BinaryReader reader = new BinaryReader( memStream );
        
        try 
        {
          uint signature = reader.ReadUInt32();

          if( signature != ManagedPPMdDecompressor.ExpectedSignature ) 
          {
            throw new IOException( string.Format( 
              "Invalid PPMd signature in header. Expected {0:X8}, {1:X8} found.", 
              ManagedPPMdDecompressor.ExpectedSignature, signature ) );
          }

          // The variant is stored as the letter minus 65. For example, 8 becomes 'I', the value
          // WriteHeader stores.
          char variant = ( char )( reader.ReadByte() + 65 );
          if( variant != ManagedPPMdDecompressor.ExpectedVariant ) 
          {
            throw new IOException( string.Format( 
              "Unsupported PPMd variant in header. Expected {0}, {1} found.",
              ManagedPPMdDecompressor.ExpectedVariant, variant ) );
          }
        }
        finally 
        {
          reader.Close();
        }

        // The properties follow the 5-byte marker in stream. False means they were cut short.
        if( ManagedPPMdDecompressor.ReadPPMdZipHeader( stream,
          out m_allocatorSize, out m_modelOrder, out m_method ) == true ) 
        {
          decompressor = new ManagedPPMdDecompressor( m_allocatorSize,
            m_modelOrder, m_method );
        }
        else 
        {
          throw new IOException( 
            "Not enough data in the stream for the PPMd decoder properties." );
        }
      }
      else
      {
        // A decompressor built this way reads no properties from the stream.
        decompressor = new ManagedPPMdDecompressor();
      }

      // Create a CompressedStream that will be using the decompressor.
      CompressedStream decStream = new CompressedStream( stream, decompressor );
      
      // Transient so that the DecompressionStream is closed by the
      // CompressedStream when it is closed.
      decStream.Transient = true;

      return decStream;
    }

    /// <include file='../doc/FormattedCompressedStream.xml' path='doc/method[@name="WriteHeader"]/*' />
    protected override Stream WriteHeader( Stream stream )
    {
      ManagedPPMdCompressor compressor;

      MemoryStream memStream = new MemoryStream();
      // The header is built in memory first so that an exact byte count can be copied to stream.
      BinaryWriter writer = new BinaryWriter( memStream );

      try 
      {
        // BinaryWriter writes the uint in little-endian order.
        writer.Write( 0x84ACAF8Fu ); //MAGIC SIGNATURE: PPMD
        writer.Write( ( byte )( 'I' - 65 ) ); //Variant I

        // Flushed before its BaseStream is used directly, so the marker bytes come before the
        // properties.
        writer.Flush();

        ManagedPPMdCompressor.WritePPMdZipHeader( 
          writer.BaseStream, // Perform write on inner memory stream for checksumming
          m_allocatorSize, m_modelOrder, m_method );
        
        compressor = new ManagedPPMdCompressor( m_allocatorSize,
          m_modelOrder, m_method );
      }
      finally 
      {
        writer.Close();
      }

      // The actual header only contains the 5 bytes used in the definition 
      // of the PPMd algorithm. Note that the 2 bytes written by the PPMdZipHeader
      // are used for checksumming.
      stream.Write( memStream.GetBuffer(), 0, 7 );

      // The 7 bytes copied above are the 5-byte marker plus the 2 bytes WritePPMdZipHeader wrote.
      CompressedStream encStream = new CompressedStream( stream, compressor );
      encStream.Transient = true;

      return encStream;
    }
    #endregion

    #region ReadFooter and WriteFooter methods
    /// <summary>
    /// WriteFooter writes nothing after the compressed data, so there is nothing to read back.
    /// </summary>
    protected override void ReadFooter( Stream stream )
    {
      // Nothing to do.
    }

    /// <summary>
    /// No trailer is written, which keeps this in step with ReadFooter.
    /// </summary>
    protected override void WriteFooter( Stream stream )
    {
      // Nothing to do.
    }
    #endregion


    #endregion
  }
}
