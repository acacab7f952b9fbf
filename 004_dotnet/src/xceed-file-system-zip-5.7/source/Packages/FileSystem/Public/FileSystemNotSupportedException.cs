/*
 * Signals that an item refuses an operation. Each constructor ends in the three-argument one:
 * overloads without a message use the default text, and missing items or inner exceptions become
 * null.
 */
using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when an item does not support the requested operation.
  /// </summary>
  public class FileSystemNotSupportedException : FileSystemException
  {
    private const string DefaultMessage = "The operation is not supported by the item.";

    /// <summary>
    /// Item stays null here until assigned through the base class property.
    /// </summary>
    public FileSystemNotSupportedException( string message )
      : this( message, null, null )
    {
    }

    public FileSystemNotSupportedException( FileSystemItem item )
      : this( DefaultMessage, item, null )
    {
    }

    public FileSystemNotSupportedException( string message, FileSystemItem item )
      : this( message, item, null )
    {
    }

    public FileSystemNotSupportedException( FileSystemItem item, Exception inner )
      : this( DefaultMessage, item, inner )
    {
    }

    public FileSystemNotSupportedException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }
  }
}
