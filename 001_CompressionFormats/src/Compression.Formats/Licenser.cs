using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Utils.Licensing;
using Xceed.Utils.Exceptions;
using Xceed.Compression.Formats;

namespace Xceed.Compression.Formats
{
  /// <summary>
  /// Manages Xceed Compression Formats for .NET license keys.
  /// </summary>
  public static class Licenser
  {
    /// <summary>
    /// Modified only inside CreateLicense, under the list's SyncRoot.
    /// </summary>
    static List<XceedLicense> LicenseList = new List<XceedLicense>();

    static string _licenseKey = string.Empty;
    /// <summary>
    /// Gets or sets a runtime registration license key string to Xceed Compression Formats for .NET.
    /// This member is mainly used when you don't want to apply a license by means of editing your
    /// licenses.licx file.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">Thrown when a null value is assigned.</exception>
    /// <exception cref="LicenseException">Thrown when the license key is invalid.</exception>
    public static string LicenseKey
    {
      get
      {
        return _licenseKey;
      }
      set
      {
        if( value == null )
        {
          throw new ArgumentNullException( "LicenseKey" );
        }

        // Runs first, so a key that throws leaves _licenseKey and the core Licenser unchanged.
        CreateLicense( value );

        _licenseKey = value;
        // The same key is also registered with the core compression Licenser.
        Xceed.Compression.Licenser.LicenseKey = _licenseKey;
      }
    }

    /// <summary>
    /// The method checks to ensure that at least one compression formats license is registered. If no
    /// license has been registered, it creates an evaluation license.
    /// </summary>
    /// <remarks>
    /// It is not required to specifically call <b>VerifyLicense()</b> in code or design-time as
    /// the compression classes (s.a. PPMdCompressedStream, GZipCompressedStream)
    /// constructors will call this method internally.
    /// 
    /// This method is used internally before any compression operation to insure that
    /// a license exists. If no license exists and the method is invoked in a non-design mode, it creates
    /// an evaluation license. This scheme allows users to drop compression feature classes
    /// from the toolbox in design-time and code against it without having to invoke the VerifyLicense method.
    /// </remarks>
    internal static void VerifyLicense()
    {
      // In design mode nothing is created, so the list can stay empty and the feature check below
      // returns early.
      if( ( LicenseList.Count == 0 )
      && ( System.ComponentModel.LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
      {
        CreateLicense( string.Empty );
      }
    }

    /// <summary>
    /// The method checks to ensure that at least one compression formats license is registered. If no
    /// license has been registered, it creates an evaluation license. Then it checks to see if the
    /// specific featureID is available (part of the license). 
    /// </summary>
    /// <param name="featureId"> The unique identifier of the featureId required for this method call.</param>
    internal static void VerifyLicense( FeatureID featureId )
    {
      VerifyLicense();

      if( LicenseList.Count == 0 )
        return;

      string featureDescription = null;

      // Only the encryption feature is restricted. Any other ID passes once a license exists.
      if( featureId != FeatureID.XceedCompressedStreamEncryption )
        return;

      if( !Licenser.AllowXceedCompressedStreamEncryption )
        featureDescription = "XceedCompressedStream encryption feature available in Xceed Zip for .NET v3.5 or higher";

      if( featureDescription != null )
      {
        // The message cites the most recently added license.
        XceedLicense xceedLicense = Licenser.LicenseList[ Licenser.LicenseList.Count - 1 ];
        ThrowException.ThrowLicenseException( null, null, "You are using a v" + xceedLicense.VersionMajor + "." + xceedLicense.VersionMinor + " registered license key but are accessing the " + featureDescription + "." );
      }
    }

    /// <summary>
    /// Creates a license from the specified key and registers it, replacing any previously
    /// registered license of the same product and version.
    /// </summary>
    /// <param name="licenseKey">The key being assigned.</param>
    private static void CreateLicense( string licenseKey )
    {
      XceedLicense newLicense = CompressionFormatsLicense.CreateLicense( licenseKey, typeof( Xceed.Compression.Formats.Licenser ) );

      lock( ( (System.Collections.ICollection)LicenseList ).SyncRoot )
      {
        // A second license of the same product type is a license update, remove the previous one
        // and add the new key instead of duplicating a license for the same product.
        for( int i = 0; i < LicenseList.Count; i++ )
        {
          // Every entry comes from CompressionFormatsLicense.CreateLicense, which this cast relies
          // on.
          CompressionFormatsLicense license = (CompressionFormatsLicense)LicenseList[ i ];
          
          if( ( license.Product == newLicense.Product )
            && ( license.VersionMajor == newLicense.VersionMajor )
            && ( license.VersionMinor == newLicense.VersionMinor ) )
          {
            LicenseList.Remove( license );
            break;
          }
        }

        LicenseList.Add( newLicense );
      }
    }

    internal static bool AllowXceedCompressedStreamEncryption
    {
      get
      {
        foreach( XceedLicense lic in LicenseList )
        {
          switch( lic.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETSfx:
              // Requires version 3.5 or later: 3.4 fails, 3.5 and 4.0 pass.
              if( lic.VersionMajor > 3 || ( lic.VersionMajor == 3 && lic.VersionMinor >= 5 ) )
              {
                return true;
              }
              break;
            case LicenseProduct.XceedRealTimeZipNET:
            case LicenseProduct.XceedRealTimeZipNETCF:
            case LicenseProduct.XceedRealTimeZipSilverlight:
            case LicenseProduct.XceedRealTimeZipPhone:
              // Any version from 1.0 up passes.
              if ( lic.VersionMajor >= 1 )
              {
                return true;
              }
              break;
          }
        }

        return false;
      }
    }

  }
}
