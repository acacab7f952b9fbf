/*
 * Lets a caller report an unexpected failure as a FileSystemException. Every constructor chains to
 * the three-argument one. Overloads without a message use the default text, and those without an
 * item or inner exception pass null, so Item stays null unless set later.
 */
using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when an unexpected error occurs: its inner exception is the error met.
  /// </summary>
  public class FileSystemInternalException : FileSystemException
  {
    private const string DefaultMessage = "An unexpected error occurred in the file system.";

    public FileSystemInternalException()
      : this( DefaultMessage, null, null )
    {
    }

    public FileSystemInternalException( string message )
      : this( message, null, null )
    {
    }

    public FileSystemInternalException( string message, Exception inner )
      : this( message, null, inner )
    {
    }

    public FileSystemInternalException( string message, FileSystemItem item )
      : this( message, item, null )
    {
    }

    /// <summary>
    /// Uses the default message. For a custom message with an inner exception and no item, use the
    /// (string, Exception) overload.
    /// </summary>
    public FileSystemInternalException( FileSystemItem item, Exception inner )
      : this( DefaultMessage, item, inner )
    {
    }

    public FileSystemInternalException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }
  }
}
