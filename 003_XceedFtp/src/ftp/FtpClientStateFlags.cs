/*
 * Bit masks for client state, each constant using its own bit.
 */
namespace Xceed.Ftp
{
  internal class FtpClientStateFlags
  {
    public const int ConnectedFlag = 0x00000001;
    public const int BusyFlag      = 0x00000002;

    private FtpClientStateFlags()
    {
    }
  }
}
