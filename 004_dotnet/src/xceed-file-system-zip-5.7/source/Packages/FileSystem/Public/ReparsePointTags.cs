using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The flags of a reparse point tag. A name surrogate (a symbolic link or a junction)
  /// represents another named item of the file system.
  /// </summary>
  [Flags]
  public enum ReparsePointTags
  {
    None = 0,
    ReparseTagNameSurrogate = 0x20000000
  }
}
