/*
 * Names the steps of reading an archive: the end header, the Zip64 locator and end header, the
 * central, descriptor and local headers, reader setup, and reading the data.
 */
namespace Xceed.Zip.ReaderWriter
{
  internal enum ZipReaderState
  {
    IDLE = 0,
    /// <summary>
    /// UNITIALIZED is an alias with the value 0, so it compares equal to IDLE and no code can tell
    /// the two apart.
    /// </summary>
    UNITIALIZED = IDLE,
    READ_ENDHEADER = 1,
    READ_ZIP64_ENDHEADER_LOCATOR = 2,
    READ_ZIP64_ENDHEADER = 3,
    READ_CENTRAL_HEADER = 4,
    READ_DATA_DESCRIPTOR = 5,
    READ_LOCAL_HEADER = 6,
    INTIALIZE_ZIP_READER = 7,
    READING_DATA = 8
  }
}
