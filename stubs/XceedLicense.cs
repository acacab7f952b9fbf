// Stand-in for the maker's licence key validation (Xceed.Utils.Licensing), which is not part of
// this source tree. It cannot validate any key: Initialize refuses every key, the empty one
// included, with a LicenseException, so no *License.CreateLicense ever hands a Licenser a licence.
using System;
using System.ComponentModel;

namespace Xceed.Utils.Licensing
{
  internal enum LicenseProduct
  {
    XceedZipNET,
    XceedZipNETCF,
    XceedZipNETSfx,
    XceedZipXamarin,
    XceedZipJ,
    XceedZipNativeC,
    XceedZipComponent,
    XceedFtpNET,
    XceedFtpNETCF,
    XceedSFtpNET,
    XceedRealTimeZip,
    XceedRealTimeZipCF,
    XceedRealTimeZipNET,
    XceedRealTimeZipNETCF,
    XceedRealTimeZipSilverlight,
    XceedRealTimeZipPhone,
    XceedUploadSilverlight,
    XceedUploadPhone,
    XceedWorkflowActivitiesNET
  }

  internal abstract class XceedLicense
  {
    protected XceedLicense()
    {
    }

    public void Initialize( string licenseKey, Type licenserType )
    {
      throw new LicenseException( licenserType, null,
        "The license key could not be validated: no license key can be validated by this build." );
    }

    public string LicenseKey
    {
      get { return m_licenseKey; }
    }

    public LicenseProduct Product
    {
      get { return m_product; }
    }

    public int VersionMajor
    {
      get { return m_versionMajor; }
    }

    public int VersionMinor
    {
      get { return m_versionMinor; }
    }

    public bool IsTrial
    {
      get { return m_isTrial; }
    }

    protected abstract ProductVersion[] AllowedVersions { get; }

    protected abstract Type LicenseeType { get; }

    internal class VersionNumber
    {
      public VersionNumber( string version )
      {
        string[] parts = version.Split( '.' );
        m_major = int.Parse( parts[ 0 ] );
        m_minor = ( parts.Length > 1 ) ? int.Parse( parts[ 1 ] ) : 0;
      }

      public VersionNumber( byte[] version )
      {
        m_major = version[ 0 ];
        m_minor = ( version.Length > 1 ) ? version[ 1 ] : 0;
      }

      private int m_major;
      private int m_minor;
    }

    internal class ProductVersion
    {
      public ProductVersion( LicenseProduct product, VersionNumber latestVersion, VersionNumber minimumVersion )
        : this( product, latestVersion, minimumVersion, true )
      {
      }

      public ProductVersion( LicenseProduct product, VersionNumber latestVersion, VersionNumber minimumVersion, bool checkMinimum )
      {
        m_product = product;
        m_latestVersion = latestVersion;
        m_minimumVersion = minimumVersion;
        m_checkMinimum = checkMinimum;
      }

      private LicenseProduct m_product;
      private VersionNumber m_latestVersion;
      private VersionNumber m_minimumVersion;
      private bool m_checkMinimum;
    }

    private string m_licenseKey;
    private LicenseProduct m_product;
    private int m_versionMajor;
    private int m_versionMinor;
    private bool m_isTrial;
  }
}
