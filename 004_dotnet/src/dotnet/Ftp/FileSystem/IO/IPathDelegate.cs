namespace Xceed.FileSystem.IO
{
  /// <summary>
  /// The path rules of a physical file system (see System.IO.Path).
  /// </summary>
  public interface IPathDelegate
  {
    char AltDirectorySeparatorChar { get; }

    char DirectorySeparatorChar { get; }

    string GetFullPath( string path );

    string GetFileName( string path );

    bool IsPathRooted( string path );

    string GetPathRoot( string path );

    string GetDirectoryName( string path );

    string Combine( string path1, string path2 );
  }
}
