using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// Thrown when a path contains a character that the file system does not allow.
  /// </summary>
  public class InvalidCharacterInPathException : FileSystemException
  {
    public InvalidCharacterInPathException( string path, int index, char[] invalidChars, FileSystemItem item )
      : base( "The path '" + path + "' contains the invalid character '" + path[ index ] + "' at position " + index + ".", item, null )
    {
      m_invalidChar = path[ index ];
    }

    /// <summary>
    /// Gets the invalid character found in the path.
    /// </summary>
    public char InvalidChar
    {
      get
      {
        return m_invalidChar;
      }
    }

    private char m_invalidChar;
  }
}
