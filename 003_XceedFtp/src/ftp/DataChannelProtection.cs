/*
 * Data channel protection levels: Clear is zero, so it is the default value, and Private is one.
 */
namespace Xceed.Ftp
{
  public enum DataChannelProtection
  {
    Clear = 0,
    Private = 1
  }
}
