namespace Xceed.FileSystem.IO
{
  /// <summary>
  /// Gives the DiskFile and DiskFolder items access to a physical file system: its path rules
  /// and the information about its files and folders.
  /// </summary>
  public interface IIOHandler
  {
    IPathDelegate Path { get; }

    IFileInfo NewFileInfo( string filePath );

    IDirectoryInfo NewDirectoryInfo( string dirPath );
  }
}
