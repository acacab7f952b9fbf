using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when an item cannot be created or replaced because it already exists.
  /// </summary>
  public class ItemAlreadyExistsException : FileSystemException
  {
    private const string DefaultMessage = "The item already exists.";

    public ItemAlreadyExistsException( FileSystemItem item )
      : this( DefaultMessage, item )
    {
    }

    public ItemAlreadyExistsException( string message, FileSystemItem item )
      : base( message, item, null )
    {
    }
  }
}
