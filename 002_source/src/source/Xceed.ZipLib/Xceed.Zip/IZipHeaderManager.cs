/*
 * Gives access to two caches: one of header binary writers and one of transient data.
 */
namespace Xceed.Zip
{
  internal interface IZipHeaderManager
  {
    ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache { get; }
    TransientDataCache TransientDataCache { get; }
  }
}
