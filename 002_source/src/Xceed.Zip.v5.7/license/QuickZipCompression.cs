/*
 * Turns each folder-content item found by the quick action into a QuickZipItem when it is a
 * ZippedFile; any other item yields null.
 */
using Xceed.FileSystem;
using Xceed.FileSystem.Quick;

namespace Xceed.Zip
{
    internal class QuickZipCompression : AbstractQuickAction
    {
        protected override AbstractQuickActionItem
          OnGetFolderContentItemFound( FileSystemItem fileSystemItem )
        {
            if( fileSystemItem is ZippedFile )
                return new QuickZipItem( (ZippedFile) fileSystemItem );
            else
                return null;
        }
    }
}
