/*
 * Gives X509Certificate2 the library's own type by forwarding each constructor unchanged. A
 * certificate can be built from an existing X509Certificate, from a file name or from raw bytes,
 * with the password as a string or SecureString and optional X509KeyStorageFlags that control how
 * the private key is stored. It adds no members of its own.
 */
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Xceed.Ftp
{
  public class Certificate : X509Certificate2
  {
    public Certificate( X509Certificate certificate ) :
      base( certificate )
    {
    }

    public Certificate( string filename, SecureString password ) :
      base( filename, password )
    {
    }
    public Certificate( string filename, string password ) :
      base( filename, password )
    {
    }
    public Certificate( string filename, SecureString password, X509KeyStorageFlags flags ) :
      base( filename, password, flags )
    {
    }

    public Certificate( string filename, string password, X509KeyStorageFlags flags ) :
      base( filename, password, flags )
    {
    }

    public Certificate( byte[] rawData, SecureString password ) :
      base( rawData, password )
    {
    }

    public Certificate( byte[] rawData, string password ) :
      base( rawData, password )
    {
    }

    public Certificate( byte[] rawData, SecureString password, X509KeyStorageFlags flags ) :
      base( rawData, password, flags )
    {
    }

    public Certificate( byte[] rawData, string password, X509KeyStorageFlags flags ) :
      base( rawData, password, flags )
    {
    }
  }
}
