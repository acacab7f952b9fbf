namespace Xceed.Compression
{
  /// <summary>
  /// The compression methods a CompressedStream supports. The values are the method
  /// identifiers of the zip format.
  /// </summary>
  public enum CompressionMethod
  {
    Stored = 0,
    Deflated = 8,
    Deflated64 = 9,
    BZip2 = 12,
    LZMA = 14,
    BWT = 18,
    PPMd = 98
  }
}
