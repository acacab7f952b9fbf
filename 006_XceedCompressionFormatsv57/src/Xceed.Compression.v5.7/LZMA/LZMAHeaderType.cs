namespace Xceed.Compression.LZMA
{
  /// <summary>
  /// How LZMA data is laid out and ended. In every form, the data begins as in a zip item:
  /// the LZMA SDK version (major, minor), the size of the properties (2 bytes, little-endian)
  /// and the 5 property bytes; then the coded data.
  /// </summary>
  public enum LZMAHeaderType
  {
    /// <summary>
    /// No end-of-data marker (bit 1 of the zip general purpose flag cleared): the uncompressed
    /// size tells where the data ends. When it is unknown, the data must end with the marker.
    /// </summary>
    Headerless = 0,

    /// <summary>
    /// The data ends with the end-of-data marker (bit 1 of the zip general purpose flag set),
    /// which also ends the decoding.
    /// </summary>
    EndMarker = 1,

    /// <summary>
    /// As the items of Xceed Zip 5.7 archives: written with the end-of-data marker; read up to
    /// the uncompressed size when it is known, else up to the marker.
    /// </summary>
    Zip5_7 = 2
  }
}
