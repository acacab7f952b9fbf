/*
 * Keeps a static list of licenses built by FileSystemLicense.CreateLicense. Setting LicenseKey
 * builds a license and puts it in place of any held license with the same product and major and
 * minor version. VerifyLicense builds one from an empty key only when the list is empty and the
 * code is not running at design time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Utils.Licensing;

namespace Xceed.FileSystem
{
  public static class Licenser
  {
    #region Public Methods

    public static string LicenseKey
    {
      set
      {
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        // Create a new license and insert it in the licenses list.
        CreateNewLicense( value );

        // Stored after CreateNewLicense returns, so if building the license throws, the previous
        // key stays.
        _licenseKey = value;
      }

      get
      {
        return _licenseKey;
      }
    }

    #endregion

    #region Internal Methods

    internal static void VerifyLicense()
    {
      if( ( LicenseList.Count == 0 ) && ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
        CreateNewLicense( String.Empty );
    }

    #endregion Internal Methods

    #region Private Methods

    private static void CreateNewLicense( string licenseKey )
    {
      XceedLicense license = FileSystemLicense.CreateLicense( licenseKey, typeof( Licenser ) );
      lock( ( ( ICollection )LicenseList ).SyncRoot )
      {
        foreach( FileSystemLicense licenser in LicenseList )
        {
          if( licenser.Product == license.Product && licenser.VersionMajor == license.VersionMajor && licenser.VersionMinor == license.VersionMinor )
          {
            // there was a license from the same product before.
            LicenseList.Remove( licenser );
            // Leaving the loop right after Remove avoids enumerating a list that just changed,
            // which List throws on.
            break;
          }
        }
        LicenseList.Add( license );
      }
    }

    #endregion

    #region Private Fields

    private static System.Collections.Generic.List<Xceed.Utils.Licensing.XceedLicense> LicenseList = new List<XceedLicense>();
    private static string _licenseKey = String.Empty;

    #endregion
  }
}
