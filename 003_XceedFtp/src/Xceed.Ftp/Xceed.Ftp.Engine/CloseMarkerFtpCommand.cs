/*
 * Closing counterpart of OpenMarkerFtpCommand; it adds only its own type, so its copies stay
 * CloseMarkerFtpCommand and take the marker's altered ID.
 */
namespace Xceed.Ftp.Engine
{
  internal class CloseMarkerFtpCommand : MarkerFtpCommand
  {
    public CloseMarkerFtpCommand( int uniqueID )
      : base( uniqueID )
    {
    }

    protected CloseMarkerFtpCommand( CloseMarkerFtpCommand template )
      : base( template )
    {
    }

    public override BaseFtpCommand GetCopy()
    {
      return new CloseMarkerFtpCommand( this );
    }
  }
}
