/*
 * Keeps reusable ItemHeader.TransientData instances: CreateObject makes a blank one and
 * ResetObject clears it for reuse.
 */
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

    /// <summary>
    /// Each name, comment, array and flag goes back to its empty value and the comment CRC goes
    /// back to 0, so a reused instance carries nothing from its previous item.
    /// </summary>
    protected override void ResetObject( ItemHeader.TransientData transientData )
    {
      transientData.Filename = null;
      transientData.RawFileName = null;
      transientData.RawFileComment = null;
      transientData.FileNameContainsNonASCII = false;
      transientData.FileCommentContainsNonASCII = false;
      transientData.FileNameArray = null;
      transientData.FileCommentArray = null;
      transientData.FileCommentCrc32 = 0;
    }
  }
}
