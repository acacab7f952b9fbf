using Xceed.Compression.LZMA;

namespace Xceed.Compression
{
  /// <summary>
  /// Creates the decompressors that have no CompressionMethod constructor of their own.
  /// </summary>
  public static class DecompressorFactory
  {
    /// <summary>
    /// Creates an LZMA decompressor for data of unknown sizes, which ends with the end marker.
    /// </summary>
    public static Decompressor CreateLzmaDecompressor()
    {
      return DecompressorFactory.CreateLzmaDecompressor( -1, -1, LZMAHeaderType.EndMarker );
    }

    /// <summary>
    /// Creates an LZMA decompressor for data in the given form. The sizes are those of the
    /// zip item (the compressed size counts the LZMA header), or -1 when unknown.
    /// </summary>
    public static Decompressor CreateLzmaDecompressor( long compressedSize, long uncompressedSize, LZMAHeaderType headerType )
    {
      return new ManagedLzmaDecompressor( compressedSize, uncompressedSize, headerType );
    }
  }
}
