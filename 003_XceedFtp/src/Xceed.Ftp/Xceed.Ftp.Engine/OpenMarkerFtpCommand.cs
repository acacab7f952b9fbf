/*
 * Opening counterpart of CloseMarkerFtpCommand; it adds only its own type, so its copies stay
 * OpenMarkerFtpCommand and take the marker's altered ID.
 */
namespace Xceed.Ftp.Engine
{
  internal class OpenMarkerFtpCommand : MarkerFtpCommand
  {
    public OpenMarkerFtpCommand( int uniqueID )
      : base( uniqueID )
    {
    }

    protected OpenMarkerFtpCommand( OpenMarkerFtpCommand template )
      : base( template )
    {
    }

    public override BaseFtpCommand GetCopy()
    {
      return new OpenMarkerFtpCommand( this );
    }
  }
}
