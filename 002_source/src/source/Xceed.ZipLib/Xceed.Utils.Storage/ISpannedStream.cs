/*
 * Extends a pass-through, transient stream with spanning support. It exposes its events session,
 * its spanned storage and its current disk number, and ChangeDisk moves it to another disk for a
 * given reason. AllowBreak, Lock and WriteNoBreak govern its writes, and WriteNoBreak writes a
 * buffer range through a given outer stream.
 */
using System.IO;

using Xceed.FileSystem;

using Xceed.Utils.Streams;
using Xceed.Zip;

namespace Xceed.Utils.Storage
{
  internal interface ISpannedStream : IPassThroughStream, ITransientStream
  {
    FileSystemEventsSession Session { get; }
    ISpannedStorage Storage { get; }
    bool AllowBreak { get; set; }
    void WriteNoBreak( Stream outerStream, byte[] buffer, int offset, int count );
    void Lock(long lockCount);
    uint DiskNumber { get; }
    void ChangeDisk( uint diskNumber, DiskRequiredReason reason );
  }
}
