/*
 * Verification outcomes: Accept is zero, the default value, then Reject and VerifyAgain.
 */
namespace Xceed.Ftp
{
  public enum VerificationAction
  {
    Accept = 0,
    Reject = 1,
    VerifyAgain = 2
  }
}
