/*
 * Holds a current item and a target item as two public, writable fields.
 */
namespace Xceed.FileSystem
{
  public class ItemPair
  {
    public FileSystemItem current;
    public FileSystemItem target;

    public ItemPair( FileSystemItem currentItem, FileSystemItem targetItem )
    {
      this.current = currentItem;
      this.target = targetItem;
    }
  }
}
