namespace Xceed.Compression
{
  /// <summary>
  /// Base class of the compression engines driven by CompressedStream.
  /// </summary>
  public abstract class Compressor
  {
    /// <summary>
    /// Compresses count bytes of buffer from offset. When endOfData is true, the
    /// compressed data is completed. Returns the number of bytes placed in compressed.
    /// </summary>
    public abstract int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed );
  }
}
