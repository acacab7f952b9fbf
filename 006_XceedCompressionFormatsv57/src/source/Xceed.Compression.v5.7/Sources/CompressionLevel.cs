namespace Xceed.Compression
{
  /// <summary>
  /// The compression levels, from no compression (0) to the highest compression (9).
  /// </summary>
  public enum CompressionLevel
  {
    None = 0,
    Lowest = 1,
    Level6 = 6,
    Normal = 6,
    Highest = 9
  }
}
