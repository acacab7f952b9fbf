using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Compression.Formats
{
  public partial class GZipCompressedStream
  {
    #region GZipCompressedStream Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="GZipCompressedStream"/> for reading or writing
    /// using the default compression level.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    /// <param name="concatenateSegments">If set to <b>true</b>, when the end of stream is attained, the stream will read the next segment.</param>
    /// <param name="enforceFormatIntegrity">If set to <b>true</b>, compressed data that ends before the end
    /// of its deflate stream is reported.</param>
    public GZipCompressedStream( Stream inner, bool concatenateSegments, bool enforceFormatIntegrity )
      : this( inner, CompressionLevel.Normal, concatenateSegments, enforceFormatIntegrity )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GZipCompressedStream"/> for compression
    /// using the specified compression level.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    /// <param name="level">The <see name="CompressionLevel"/> to use for compression.</param>
    public GZipCompressedStream( Stream inner, CompressionLevel level )
      : this( inner, level, false, true )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GZipCompressedStream"/> for reading or writing
    /// using the specified compression parameters.
    /// </summary>
    /// <param name="inner">The inner stream, i.e. the stream containing 
    /// the compressed data for reading or the stream that will receive 
    /// the compressed data in write mode.</param>
    /// <param name="level">The <see name="CompressionLevel"/> to use for compression.</param>
    /// <param name="concatenateSegments">If set to <b>true</b>, when the end of stream is attained, the stream will read the next segment.</param>
    /// <param name="enforceFormatIntegrity">If set to <b>true</b>, compressed data that ends before the end
    /// of its deflate stream is reported.</param>
    public GZipCompressedStream( Stream inner, CompressionLevel level, bool concatenateSegments, bool enforceFormatIntegrity )
      : this( new SlidingWindowStream( inner ), level, concatenateSegments, enforceFormatIntegrity )
    {
    }

    // The sliding window lets the footer be read after the deflate data, even though the
    // decompression reads ahead of the end of that data.
    private GZipCompressedStream( SlidingWindowStream slidingWindowStream, CompressionLevel level, bool concatenateSegments, bool enforceFormatIntegrity )
      : base( slidingWindowStream )
    {
      Licenser.VerifyLicense();

      m_slidingWindowStream = slidingWindowStream;
      m_level = level;
      m_concatenateSegments = concatenateSegments;
      m_enforceFormatIntegrity = enforceFormatIntegrity;
      m_gzipHeader = new GZipHeader();
    }

    #endregion
  }
}
