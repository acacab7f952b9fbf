namespace Xceed.Ftp.Engine
{
  // The file structure of the data channel (RFC 959, STRU F, R or P).
  internal enum StructureType
  {
    /// <summary>
    /// File is zero, so an unset field reads as file structure.
    /// </summary>
    File = 0,
    Record = 1,
    Page = 2
  }
}
