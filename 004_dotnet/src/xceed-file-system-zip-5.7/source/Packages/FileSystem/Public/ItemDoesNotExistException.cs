/*
 * Raised when an operation needs an item that does not exist. Each shorter constructor chains into
 * the four-argument one, which hands the message, item and inner exception to the base class.
 */
using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when an operation needs an item that does not exist.
  /// </summary>
  public class ItemDoesNotExistException : FileSystemException
  {
    private const string DefaultMessage = "The item does not exist.";

    /// <summary>
    /// Uses the default message and leaves the inner exception null.
    /// </summary>
    public ItemDoesNotExistException( FileSystemItem item )
      : this( DefaultMessage, item, null )
    {
    }

    public ItemDoesNotExistException( FileSystemItem item, Exception inner )
      : this( DefaultMessage, item, inner )
    {
    }

    public ItemDoesNotExistException( string message, FileSystemItem item )
      : this( message, item, null )
    {
    }

    public ItemDoesNotExistException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }
  }
}
