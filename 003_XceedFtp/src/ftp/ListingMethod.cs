/*
 * Listing methods; IProvideFtpCommands exposes one of them to the command sequences, and Standard
 * is zero.
 */
namespace Xceed.Ftp
{
  public enum ListingMethod
  {
    Standard = 0,
    MachineFormat = 1,
    Automatic = 2
  }
}
