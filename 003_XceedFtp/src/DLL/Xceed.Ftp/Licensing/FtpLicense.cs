/*
 * Builds the license object for the FTP library. CreateLicense initializes a new instance from a
 * key and a licenser type, then returns null instead of a license when the resulting LicenseKey is
 * null or empty. The two overrides give the base class the accepted product version range and the
 * licensee type.
 */
using System;
using Xceed.Utils.Licensing;

namespace Xceed.Ftp
{
  internal class FtpLicense : XceedLicense
  {
    public static XceedLicense CreateLicense( string licenseKey, Type licenserType )
    {
      XceedLicense license = new FtpLicense();
      license.Initialize( licenseKey, licenserType );

      // Callers get null, not an unusable license object, when initialization left no key.
      if( license.LicenseKey == null || license.LicenseKey.Length == 0 )
        return null;

      return license;
    }

    private FtpLicense()
      : base()
    {
    }

    protected override XceedLicense.ProductVersion[] AllowedVersions
    {
      get
      {
        return new XceedLicense.ProductVersion[] {
new XceedLicense.ProductVersion(LicenseProduct.XceedFtpNET,new XceedLicense.VersionNumber("5.7"),new XceedLicense.VersionNumber(_XceedVersionInfo.DMSMinVersion))
};
      }
    }

    protected override Type LicenseeType
    {
      get
      {
        return typeof( Licenser );
      }
    }

  }
}
