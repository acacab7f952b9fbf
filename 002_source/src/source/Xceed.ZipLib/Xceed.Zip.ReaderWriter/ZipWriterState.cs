/*
 * Numbers the writer's steps from 0 to 4: acquire and write the local header, write the data and
 * its descriptor, then write the central directory.
 */
namespace Xceed.Zip.ReaderWriter
{
  internal enum ZipWriterState
  {
    ACQUIRE_LOCAL_HEADER = 0,
    WRITE_LOCAL_HEADER = 1,
    WRITE_DATA = 2,
    WRITE_DATA_DESCRIPTOR = 3,
    WRITE_CENTRAL_DIRECTORY = 4
  }
}
