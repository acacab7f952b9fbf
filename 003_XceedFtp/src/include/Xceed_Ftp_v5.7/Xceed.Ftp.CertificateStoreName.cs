/*
 * Exposes the names of four system certificate stores as static string properties. The obsolete
 * attribute with the error flag makes any reference a compile error, and the private constructor
 * prevents instances.
 */
namespace Xceed.Ftp
{
  [System.Obsolete( "The CertificateStore class is obsolete. Use the X509Store class from the .NET Framework instead.", true )]
  public sealed class CertificateStoreName
  {
    private CertificateStoreName()
    {
    }

    public static string CAStore
    {
      get
      {
        return "CA";
      }
    }

    public static string MyStore
    {
      get
      {
        return "My";
      }
    }

    public static string RootStore
    {
      get
      {
        return "Root";
      }
    }

    public static string TrustStore
    {
      get
      {
        return "Trust";
      }
    }
  }
}
