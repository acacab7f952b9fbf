using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The base class of the exceptions thrown by the file system items. Item is the item
  /// concerned, when known.
  /// </summary>
  public class FileSystemException : ApplicationException
  {
    public FileSystemException( string message )
      : this( message, null, null )
    {
    }

    public FileSystemException( string message, FileSystemItem item )
      : this( message, item, null )
    {
    }

    public FileSystemException( string message, FileSystemItem item, Exception inner )
      : base( message, inner )
    {
      m_item = item;
    }

    /// <summary>
    /// Gets or sets the item concerned by the exception.
    /// </summary>
    public FileSystemItem Item
    {
      get
      {
        return m_item;
      }
      set
      {
        m_item = value;
      }
    }

    private FileSystemItem m_item;
  }
}
