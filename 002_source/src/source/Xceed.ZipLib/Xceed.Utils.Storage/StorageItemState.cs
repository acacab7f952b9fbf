/*
 * Tracks a stored item's state: up to date, needing an update, discarded, or unassigned.
 */
namespace Xceed.Utils.Storage
{
  internal enum StorageItemState
  {
    UpToDate,
    NeedUpdate,
    Discarded,
    Unassigned
  }
}
