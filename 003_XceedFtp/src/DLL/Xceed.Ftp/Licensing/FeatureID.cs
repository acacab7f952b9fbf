/*
 * Identifies features by number, with zero meaning none specified.
 */
namespace Xceed.Ftp
{
  internal enum FeatureID
  {
    NoFeatureSpecified = 0,
    SSL = 1,
    FileSystem = 2,
    Async = 3,
    Proxies = 4,
    QuickFtp = 5,
    ModeZ = 6
  }
}
