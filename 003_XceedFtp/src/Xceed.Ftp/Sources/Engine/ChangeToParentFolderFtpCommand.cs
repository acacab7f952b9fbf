/*
 * Represents the argument-free CDUP command; GetCopy passes this instance to the base copy
 * constructor.
 */
namespace Xceed.Ftp.Engine
{
  internal class ChangeToParentFolderFtpCommand : FtpCommand
  {
    public ChangeToParentFolderFtpCommand()
    {
    }

    protected ChangeToParentFolderFtpCommand( ChangeToParentFolderFtpCommand template )
      : base( template )
    {
    }

    public override BaseFtpCommand GetCopy()
    {
      return new ChangeToParentFolderFtpCommand( this );
    }

    public override string ToString()
    {
      return "CDUP";
    }
  }
}
