/*
 * Ways to negotiate secured FXP transfers: Default is zero, then CPSV only or SSCN only.
 */
namespace Xceed.Ftp
{
  public enum FxpSecureClientNegotiation
  {
    Default = 0,
    UseCPSVOnly = 1,
    UseSSCNOnly = 2
  }
}
