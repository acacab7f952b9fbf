using System;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The kinds of items a filter applies to: files, folders, and folders examined to decide
  /// whether their content is scanned (recursion).
  /// </summary>
  [Flags]
  public enum FilterScope
  {
    File = 1,
    Folder = 2,
    Recurse = 4,
    All = File | Folder | Recurse
  }
}
