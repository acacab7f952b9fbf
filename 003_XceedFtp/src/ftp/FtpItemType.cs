/*
 * Kinds of FTP items; Unknown is zero, so an unset value reads as Unknown.
 */
namespace Xceed.Ftp
{
  public enum FtpItemType
  {
    Unknown = 0,
    File = 1,
    Folder = 2,
    Link = 3
  }
}
