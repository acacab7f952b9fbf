/*
 * Identifies which of the six ZIP record signatures is meant, numbered 0 to 5 in the order the
 * records appear in a file.
 */
namespace Xceed.Zip.ReaderWriter
{
  internal enum ZipSignatureType
  {
    LocalHeader = 0,
    DataDescriptor = 1,
    CentralHeader = 2,
    Zip64EndHeader = 3,
    Zip64EndHeaderLocator = 4,
    EndHeader = 5
  }
}
