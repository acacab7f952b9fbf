/*
 * States why a disk is needed: reading, updating, a full disk, a reached split size, deleting,
 * moving existing items, or renaming.
 */
namespace Xceed.Zip
{
  public enum DiskRequiredReason
  {
    Reading,
    Updating,
    DiskFull,
    SplitSizeReached,
    Deleting,
    MovingExistingItems,
    Renaming
  }
}
