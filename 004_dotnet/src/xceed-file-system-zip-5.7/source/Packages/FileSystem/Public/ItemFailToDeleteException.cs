using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when the source of a move was copied but could not be deleted.
  /// </summary>
  public class ItemFailToDeleteException : FileSystemException
  {
    public ItemFailToDeleteException( FileSystemItem item, Exception inner )
      : base( "The item could not be deleted.", item, inner )
    {
    }
  }
}
