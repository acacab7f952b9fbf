using Xceed.Compression.LZMA;

namespace Xceed.Compression
{
  /// <summary>
  /// Creates the compressors that have no CompressionMethod constructor of their own.
  /// </summary>
  public static class CompressorFactory
  {
    /// <summary>
    /// Creates an LZMA compressor writing the zip LZMA header and ending the data with the end marker.
    /// </summary>
    public static Compressor CreateLzmaCompressor( CompressionLevel level )
    {
      return CompressorFactory.CreateLzmaCompressor( level, LZMAHeaderType.EndMarker );
    }

    /// <summary>
    /// Creates an LZMA compressor writing the data in the given form.
    /// </summary>
    public static Compressor CreateLzmaCompressor( CompressionLevel level, LZMAHeaderType headerType )
    {
      return new ManagedLzmaCompressor( level, headerType );
    }
  }
}
