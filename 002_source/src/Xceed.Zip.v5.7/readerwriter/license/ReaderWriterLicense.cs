/*
 * Builds the license object for the zip reader and writer from a key, and states which products
 * and versions it covers.
 */
using System;
using Xceed.Utils.Licensing;

namespace Xceed.Zip.ReaderWriter
{
  internal class ReaderWriterLicense : XceedLicense
  {
    public static XceedLicense CreateLicense( string licenseKey, Type licenserType )
    {
      XceedLicense license = new ReaderWriterLicense();
      license.Initialize( licenseKey, licenserType );

      // A key that Initialize leaves null or empty gives no license: the caller gets null rather
      // than an object.
      if( license.LicenseKey == null || license.LicenseKey.Length == 0 )
        return null;

      return license;
    }

    private ReaderWriterLicense()
      : base()
    {
    }

    protected override XceedLicense.ProductVersion[] AllowedVersions
    {
      get
      {
        // Three products, each given the version 5.7 and the version in
        // _XceedVersionInfo.DMSMinVersion.
        return new XceedLicense.ProductVersion[] {
new XceedLicense.ProductVersion(LicenseProduct.XceedZipNET,new XceedLicense.VersionNumber("5.7"),new XceedLicense.VersionNumber(_XceedVersionInfo.DMSMinVersion)),
new XceedLicense.ProductVersion(LicenseProduct.XceedZipNETSfx,new XceedLicense.VersionNumber("5.7"),new XceedLicense.VersionNumber(_XceedVersionInfo.DMSMinVersion)),
new XceedLicense.ProductVersion(LicenseProduct.XceedRealTimeZipNET,new XceedLicense.VersionNumber("5.7"),new XceedLicense.VersionNumber(_XceedVersionInfo.DMSMinVersion))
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
