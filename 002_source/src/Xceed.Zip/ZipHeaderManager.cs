/*
 * Gives out one header binary writer cache and one transient data cache; each is created with the
 * manager, and its read-only property returns that same instance every time.
 */
namespace Xceed.Zip
{
  // Holds the caches of the objects used to build headers.
  internal class ZipHeaderManager : IZipHeaderManager
  {
    public ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache
    {
      get
      {
        return m_zipHeaderBinaryWriterCache;
      }
    }

    public TransientDataCache TransientDataCache
    {
      get
      {
        return m_transientDataCache;
      }
    }

    private ZipHeaderBinaryWriterCache m_zipHeaderBinaryWriterCache = new ZipHeaderBinaryWriterCache();
    private TransientDataCache m_transientDataCache = new TransientDataCache();
  }
}
