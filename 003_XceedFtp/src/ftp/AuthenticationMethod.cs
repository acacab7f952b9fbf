using System.Security.Authentication;

namespace Xceed.Ftp
{
  // The values are the SslProtocols the command and data channels are secured with.
  public enum AuthenticationMethod
  {
    None = SslProtocols.None,
    Ssl = SslProtocols.Ssl3,
    Tls = SslProtocols.Tls12
  }
}
