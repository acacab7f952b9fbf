using Xceed.Utils.Collections;

namespace Xceed.Zip
{
  internal class TransientDataCache : ObjectCache<ItemHeader.TransientData>
  {

    protected override ItemHeader.TransientData CreateObject()
    {
      ItemHeader.TransientData transientData = new ItemHeader.TransientData();
      return transientData;
    }
  }
}
