// Namespaces that files of this part name in their using lines and that hold no type of theirs:
// the certificate checks and TLS of Xceed.SecureClient are done on SslStream and X509Chain.
namespace Xceed.SecureClient
{
}

namespace Xceed.SecureClient.Authenticator
{
}

namespace Xceed.Ftp.Licensing
{
}
