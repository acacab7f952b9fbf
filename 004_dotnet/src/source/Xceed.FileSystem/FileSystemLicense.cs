/*
 * Builds a license object from a key and a licenser type, and declares which product entries it
 * accepts and which type it licenses. CreateLicense is the only way to obtain one, since the
 * constructor is private, and it returns null instead of a license when initialization leaves no
 * key.
 */
using System;

using Xceed.Utils.Licensing;

#pragma warning disable 1591 

namespace Xceed.FileSystem
{
    internal class FileSystemLicense : XceedLicense
    {
      public static XceedLicense CreateLicense( string licenseKey, Type licenserType )
      {
        XceedLicense fileSystemLicense = new FileSystemLicense();
        fileSystemLicense.Initialize( licenseKey, licenserType );

        // A null or an empty LicenseKey after Initialize both yield null, so callers must test the
        // result.
        if( ( fileSystemLicense.LicenseKey == null ) || ( fileSystemLicense.LicenseKey.Length == 0 ) )
        {
          return null;
        }

        return fileSystemLicense;
      }

      private FileSystemLicense()
      {
      }

      override protected XceedLicense.ProductVersion[] AllowedVersions
      {
        get
        {
           // Six entries are returned: the first four share one pattern of version bounds, while
           // the last two use separate upload version values and pass false as a fourth argument.
           return new XceedLicense.ProductVersion[] { 
             new XceedLicense.ProductVersion( LicenseProduct.XceedZipNET, new XceedLicense.VersionNumber( "5.7" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
             new XceedLicense.ProductVersion( LicenseProduct.XceedFtpNET, new XceedLicense.VersionNumber( "5.7" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
             new XceedLicense.ProductVersion( LicenseProduct.XceedSFtpNET, new XceedLicense.VersionNumber( "5.7" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ), 
             new XceedLicense.ProductVersion( LicenseProduct.XceedZipNETSfx, new XceedLicense.VersionNumber( "5.7" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ), 
             new XceedLicense.ProductVersion( LicenseProduct.XceedUploadSilverlight, new XceedLicense.VersionNumber( _XceedVersionInfo.UploadLatestVersion ), new XceedLicense.VersionNumber( _XceedVersionInfo.UploadMinVersion ), false ),
             new XceedLicense.ProductVersion( LicenseProduct.XceedUploadPhone, new XceedLicense.VersionNumber( _XceedVersionInfo.UploadLatestVersion ), new XceedLicense.VersionNumber( _XceedVersionInfo.UploadMinVersion ), false ), 
           };
        }
      }

      override protected Type LicenseeType
      {
        get
        {
          return typeof( Licenser );
        }
      }
    }
}
