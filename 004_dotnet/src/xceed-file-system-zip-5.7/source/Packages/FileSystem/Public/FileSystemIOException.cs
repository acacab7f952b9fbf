using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when an I/O error occurs while accessing an item.
  /// </summary>
  public class FileSystemIOException : FileSystemException
  {
    private const string DefaultMessage = "An I/O error occurred while accessing the item.";

    public FileSystemIOException( FileSystemItem item, Exception inner )
      : this( DefaultMessage, item, inner )
    {
    }

    public FileSystemIOException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }
  }
}
