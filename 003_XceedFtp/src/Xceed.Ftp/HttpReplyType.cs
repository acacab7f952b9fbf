/*
 * Classifies HTTP replies; Incomplete and Invalid sit outside status classes.
 */
namespace Xceed.Ftp
{
  public enum HttpReplyType
  {
    Incomplete = 0,
    Informational = 1,
    Success = 2,
    Redirection = 3,
    ClientError = 4,
    ServerError = 5,
    Invalid = 6
  }
}
