/*
 * Describes storage for an archive that may span several disks or split files, exposing its
 * StorageFile, SplitSize and AllowSpanning. The current and last disk numbers each come with a
 * matching Have flag. ChangeDisk requests a given disk inside an events session with a
 * DiskRequiredReason. DoChangeDisk takes the disk number and storage file by reference, so it can
 * replace both. The two Open methods return a stream for writing or for reading.
 */
using System.IO;

using Xceed.FileSystem;

using Xceed.Utils.Streams;
using Xceed.Zip;

namespace Xceed.Utils.Storage
{
  internal interface ISpannedStorage
  {
    AbstractFile StorageFile { get; }
    ulong SplitSize { get; }
    bool AllowSpanning { get; }

    uint CurrentDiskNumber { get; }
    bool IsOnLastDisk { get; }
    bool HaveCurrentDiskNumber { get; }

    uint LastDiskNumber { get; }
    bool HaveLastDiskNumber { get; }

    void ChangeDisk( FileSystemEventsSession session, uint diskNumber, DiskRequiredReason reason );
    void DoChangeDisk( FileSystemEventsSession session, ref uint diskNumber, DiskRequiredReason reason, ref AbstractFile storageFile );

    Stream OpenStorageFileForWriting();
    Stream OpenStorageFileForReading();
  }
}
