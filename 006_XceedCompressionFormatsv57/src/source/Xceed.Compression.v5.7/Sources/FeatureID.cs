/*
 * Internal feature identifiers, with zero meaning no feature specified.
 */
namespace Xceed.Compression
{
  internal enum FeatureID
  {
    NoFeatureSpecified = 0,
    Deflate64 = 1,
    BZip2_BWT = 2,
    PPMd = 3,
    LZMA = 4
  }
}
