/*
 * Wraps an FtpFile as a quick-action item; only this assembly constructs it.
 */
namespace Xceed.Ftp
{
  public class QuickFtpItem : Xceed.FileSystem.Quick.AbstractQuickActionItem
  {
    internal QuickFtpItem( FtpFile ftpFile )
      : base( ftpFile )
    {
    }
  }
}
