using System.IO;

namespace Xceed.FileSystem.IO
{
  /// <summary>
  /// The information about a file of a physical file system (see System.IO.FileInfo).
  /// </summary>
  public interface IFileInfo : IFileSystemInfo
  {
    string DirectoryName { get; }

    IDirectoryInfo Directory { get; }

    long Length { get; }

    void MoveTo( string destFileName );

    void Delete();

    FileStream Create();

    FileStream Open( FileMode mode, FileAccess access, FileShare share );

    FileStream Open( FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions fileOptions );
  }
}
