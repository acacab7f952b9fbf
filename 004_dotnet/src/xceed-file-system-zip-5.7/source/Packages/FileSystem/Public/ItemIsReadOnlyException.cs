using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when an operation would modify a read-only item.
  /// </summary>
  public class ItemIsReadOnlyException : FileSystemException
  {
    public ItemIsReadOnlyException( FileSystemItem item )
      : base( "The item is read-only.", item, null )
    {
    }
  }
}
