using System;
using System.IO;

namespace Xceed.FileSystem.IO
{
  /// <summary>
  /// The information about a file or folder of a physical file system (see System.IO.FileSystemInfo).
  /// </summary>
  public interface IFileSystemInfo
  {
    bool Exists { get; }

    FileAttributes Attributes { get; set; }

    string FullName { get; }

    string Name { get; }

    DateTime CreationTime { get; set; }

    DateTime CreationTimeUtc { get; set; }

    DateTime LastWriteTime { get; set; }

    DateTime LastWriteTimeUtc { get; set; }

    DateTime LastAccessTime { get; set; }

    DateTime LastAccessTimeUtc { get; set; }

    ReparsePointTags ReparsePointTags { get; }

    void Refresh();
  }
}
