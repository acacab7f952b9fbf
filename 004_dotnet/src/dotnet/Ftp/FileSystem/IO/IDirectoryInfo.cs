namespace Xceed.FileSystem.IO
{
  /// <summary>
  /// The information about a folder of a physical file system (see System.IO.DirectoryInfo).
  /// </summary>
  public interface IDirectoryInfo : IFileSystemInfo
  {
    IDirectoryInfo Parent { get; }

    IDirectoryInfo Root { get; }

    void Create();

    IDirectoryInfo[] GetDirectories();

    IFileInfo[] GetFiles();

    IFileSystemInfo[] GetFileSystemInfos();

    void MoveTo( string destDirName );

    void Delete();
  }
}
