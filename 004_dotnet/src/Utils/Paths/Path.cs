namespace Xceed.Utils.Paths
{
  /// <summary>
  /// Path helpers working on the text of a path only: unlike System.IO.Path, they neither check
  /// the characters of the path nor depend on the platform's path rules beyond its separators.
  /// </summary>
  internal class Path
  {
    private Path()
    {
    }

    /// <summary>
    /// Returns the part of the path before its last folder separator (the separator itself for
    /// a path rooted at it), or an empty string if the path has no folder separator.
    /// </summary>
    public static string GetDirectoryNameSimple( string path )
    {
      if( path == null )
        return string.Empty;

      int index = path.LastIndexOfAny( new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar } );

      if( index < 0 )
        return string.Empty;

      return path.Substring( 0, ( index == 0 ) ? 1 : index );
    }

    /// <summary>
    /// The folder separator as a string.
    /// </summary>
    public static readonly string DirectorySeparatorString = System.IO.Path.DirectorySeparatorChar.ToString();

    /// <summary>
    /// Returns the part of the path after its last folder separator, or the whole path if it has
    /// no folder separator.
    /// </summary>
    public static string GetFileNameSimple( string path )
    {
      if( path == null )
        return string.Empty;

      int index = path.LastIndexOfAny( new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar } );

      return path.Substring( index + 1 );
    }

    /// <summary>
    /// Returns the extension of the path's file name, its last dot included, or an empty string
    /// if the file name has no dot.
    /// </summary>
    public static string GetExtensionSimple( string path )
    {
      string fileName = Path.GetFileNameSimple( path );
      int index = fileName.LastIndexOf( '.' );

      if( index < 0 )
        return string.Empty;

      return fileName.Substring( index );
    }

    /// <summary>
    /// Returns the path's file name without its extension.
    /// </summary>
    public static string GetFileNameWithoutExtensionSimple( string path )
    {
      string fileName = Path.GetFileNameSimple( path );
      int index = fileName.LastIndexOf( '.' );

      if( index < 0 )
        return fileName;

      return fileName.Substring( 0, index );
    }
  }
}
