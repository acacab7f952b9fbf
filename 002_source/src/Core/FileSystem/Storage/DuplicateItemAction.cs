namespace Xceed.Utils.Storage
{
  // What a StorageHandler does with an item whose name is already used.
  internal enum DuplicateItemAction
  {
    Replace,
    Skip,
    Rename
  }
}
