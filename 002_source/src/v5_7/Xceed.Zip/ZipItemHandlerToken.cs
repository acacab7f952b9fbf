/*
 * Ties a ZipItemHandler to the storage layer's generic handler token.
 */
using Xceed.Utils.Storage;

namespace Xceed.Zip
{
  internal sealed class ZipItemHandlerToken : StorageItemHandlerToken<ZipItemHandler>
  {
    public ZipItemHandlerToken( ZipItemHandler itemHandler )
      : base( itemHandler )
    {
    }
  }
}
