using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when an operation that needs a parent folder (create, delete, rename, copy, move)
  /// is performed on a root folder.
  /// </summary>
  public class ItemIsRootFolderException : FileSystemException
  {
    public ItemIsRootFolderException( FileSystemItem item )
      : this( "The operation cannot be performed on a root folder.", item )
    {
    }

    public ItemIsRootFolderException( string message, FileSystemItem item )
      : base( message, item, null )
    {
    }
  }
}
