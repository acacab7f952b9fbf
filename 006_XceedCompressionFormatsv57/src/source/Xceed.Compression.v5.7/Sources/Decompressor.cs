namespace Xceed.Compression
{
  /// <summary>
  /// Base class of the decompression engines driven by CompressedStream.
  /// </summary>
  public abstract class Decompressor
  {
    /// <summary>
    /// Decompresses count bytes of buffer from offset. endOfData is set to true once the end of
    /// the compressed data is reached; remaining then tells how many of the given bytes were not
    /// used. Returns the number of bytes placed in decompressed.
    /// </summary>
    public abstract int Decompress( byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining );
  }
}
