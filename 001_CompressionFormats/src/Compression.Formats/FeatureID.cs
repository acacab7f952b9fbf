namespace Xceed.Compression.Formats
{
  /// <summary>
  /// The features of Xceed Compression Formats for .NET that a license may or may not allow.
  /// </summary>
  internal enum FeatureID
  {
    NoFeatureSpecified = 0,
    XceedCompressedStreamEncryption = 1
  }
}
