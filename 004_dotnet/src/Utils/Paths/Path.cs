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
  }
}
