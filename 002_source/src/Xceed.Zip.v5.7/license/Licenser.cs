/*
 * Keeps a process-wide list of licenses built from license keys and answers feature checks against
 * that list. Setting LicenseKey parses the key through CreateLicense, which replaces any held
 * license with the same product, major and minor version. The same key is then passed on to the
 * compression and file-system licensers. VerifyLicense(FeatureID) first makes sure some license
 * exists, then asks the matching Allow* property, which grants the feature as soon as any held
 * license meets its product's version threshold. If none does, it raises a license exception that
 * quotes the version of the newest license.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Compression;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Licensing;

namespace Xceed.Zip
{
  public static class Licenser
  {
    public static string LicenseKey
    {
      get
      {
        return _licenseKey;
      }
      set
      {
        // Only null is rejected here; any other string, including an empty one, goes on to
        // CreateLicense.
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        // The key is parsed and added to the list before it is stored, so if CreateLicense throws,
        // _licenseKey and the other licensers keep their previous key.
        CreateLicense( value );
        _licenseKey = value;

        // Compression
        Xceed.Compression.Licenser.LicenseKey = _licenseKey;

        // FileSystem
        Xceed.FileSystem.Licenser.LicenseKey = _licenseKey;
      }
    }

    /// <summary>
    /// When no license has been created yet, a license is built from an empty key, except when
    /// LicenseManager reports design-time use, where the list can stay empty.
    /// </summary>
    static internal void VerifyLicense()
    {
      if( ( LicenseList.Count == 0 ) && ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
        CreateLicense( string.Empty );
    }

    static internal void VerifyLicense( FeatureID featureId )
    {
      VerifyLicense();
      // The list can only still be empty at design time with no key set; in that case every
      // feature check is skipped.
      if( LicenseList.Count == 0 )
        return;

      string exceptionText = null;
      // A FeatureID with no case here leaves exceptionText null, so it passes whenever any license
      // exists.
      switch( featureId )
      {
        case FeatureID.Deflate64:
          if( !AllowDeflate64 )
            exceptionText = "Deflate64 feature available in Xceed Zip for .NET v2.0 or higher";
          break;
        
        case FeatureID.BZip2_BWT:
          if( !AllowBZip2_BWT )
            exceptionText = "BZip2 and BWT feature available in Xceed Zip for .NET v3.4 or higher";
        break;
        
        case FeatureID.ExtraHeaders:
          if( !AllowExtraHeaders )
            exceptionText = "Extra Headers feature available in Xceed Zip for .NET v2.2 or higher";
          break;

        case FeatureID.PPMd:
          if( !AllowPPMd )
            exceptionText = "PPMd feature available in Xceed Zip for .NET v3.5 or higher";
          break;

        case FeatureID.Sfx:
          if( !AllowSFX )
            exceptionText = "Self-Extracting feature available in Xceed Zip for .NET v2.0 or higher";
          break;

        case FeatureID.Spanning:
          if( !AllowSpanning )
            exceptionText = "Splitting and Spanning features available in Xceed Zip for .NET v2.0 or higher";
          break;

        case FeatureID.Zip64:
          if( !AllowZip64 )
            exceptionText = "Zip64 format feature available in Xceed Zip for .NET v2.3 or higher";
          break;

        case FeatureID.WinZipAes:
          if( !AllowWinZipAes )
            exceptionText = "AES encryption feature available in Xceed Zip for .NET v3.1 or higher.";
          break;
      }

      if( exceptionText != null )
      {
        // The message quotes the last license in the list, which is the most recently added one;
        // re-setting a key moves its license to the end, because CreateLicense removes the match
        // before appending.
        XceedLicense currentLicense = LicenseList[ ( LicenseList.Count - 1 ) ];

        ThrowException.ThrowLicenseException( null, null, "You are using a v" + currentLicense.VersionMajor + "." + currentLicense.VersionMinor
          + " registered license key but are accessing the " + exceptionText + "." );
      }
    }

    /// <summary>
    /// Returns false as soon as one held license is not a trial, so it is true only when every
    /// license is a trial; an empty list also yields true.
    /// </summary>
    static internal bool IsTrial
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          if( !license.IsTrial )
            return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Licenses are tried in list order and the first one that meets its product's threshold grants
    /// the feature. For example, a zip product at 2.2 fails (minor 2 &lt; 3), while 2.3 or 3.0
    /// passes. Products missing from the switch never grant it.
    /// </summary>
    static internal bool AllowZip64
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedZipNETSfx:
              if( ( license.VersionMajor > 2 ) ||
                ( ( license.VersionMajor == 2 ) && ( license.VersionMinor >= 3 ) ) )
                return true;
              break;

            case LicenseProduct.XceedFtpNET:
              if( license.VersionMajor >= 3 )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( license.VersionMajor >= 1 )
                return true;
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Uses the same thresholds as AllowZip64 except that the zip products need only 2.2, so a 2.2
    /// license passes here but not for Zip64.
    /// </summary>
    static internal bool AllowExtraHeaders
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedZipNETSfx:
              if( ( license.VersionMajor > 2 ) ||
                ( ( license.VersionMajor == 2 ) && ( license.VersionMinor >= 2 ) ) )
                return true;
              break;

            case LicenseProduct.XceedFtpNET:
              if( license.VersionMajor >= 3 )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( license.VersionMajor >= 1 )
                return true;
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Zip products need major 2 or later, but the workflow product needs 1.1: a 1.0 workflow
    /// license fails here although it grants Spanning and Deflate64.
    /// </summary>
    static internal bool AllowSFX
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedZipNETSfx:
              if( license.VersionMajor >= 2 )
                return true;

              break;

            case LicenseProduct.XceedFtpNET:
              if( license.VersionMajor >= 3 )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( ( license.VersionMajor > 1 ) ||
                ( ( license.VersionMajor == 1 ) && ( license.VersionMinor >= 1 ) ) )
                return true;
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Uses the same thresholds as AllowDeflate64: zip products from major 2, ftp from major 3,
    /// workflow from major 1.
    /// </summary>
    static internal bool AllowSpanning
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedZipNETSfx:
              if( license.VersionMajor >= 2 )
                return true;
              break;

            case LicenseProduct.XceedFtpNET:
              if( license.VersionMajor >= 3 )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( license.VersionMajor >= 1 )
                return true;
              break;
          }
        }

        return false;
      }
    }

    static internal bool AllowDeflate64
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedZipNETSfx:
              if( license.VersionMajor >= 2 )
                return true;
              break;

            case LicenseProduct.XceedFtpNET:
              if( license.VersionMajor >= 3 )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( license.VersionMajor >= 1 )
                return true;
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Here the ftp product shares the zip threshold of 3.1 instead of needing major 3 alone, so an
    /// ftp 3.0 license is refused. Example: 3.0 fails (minor 0 &lt; 1), while 3.1 and 4.0 pass.
    /// </summary>
    static internal bool AllowWinZipAes
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETSfx:
              if( ( license.VersionMajor > 3 ) || ( ( license.VersionMajor == 3 ) && ( license.VersionMinor >= 1 ) ) )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( license.VersionMajor >= 1 )
                return true;
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Zip and ftp products need 3.4 or later, for example 3.3 fails and 3.4 passes; any workflow
    /// license from major 1 grants it.
    /// </summary>
    static internal bool AllowBZip2_BWT
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETSfx:
              if( ( license.VersionMajor > 3 ) || ( ( license.VersionMajor == 3 ) && ( license.VersionMinor >= 4 ) ) )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( license.VersionMajor >= 1 )
                return true;
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// This is the strictest check: zip and ftp products need 3.5, and the workflow product needs
    /// 1.1 rather than 1.0.
    /// </summary>
    static internal bool AllowPPMd
    {
      get
      {
        foreach( ZipLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETSfx:
              if( ( license.VersionMajor > 3 ) || ( ( license.VersionMajor == 3 ) && ( license.VersionMinor >= 5 ) ) )
                return true;
              break;

            case LicenseProduct.XceedWorkflowActivitiesNET:
              if( ( license.VersionMajor > 1 ) || ( ( license.VersionMajor == 1 ) && ( license.VersionMinor >= 1 ) ) )
                return true;
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// The key is parsed outside the lock; only the swap into the shared list is guarded by its
    /// SyncRoot. Licenses for other products or versions stay in the list, so setting several keys
    /// widens what the Allow* checks grant.
    /// </summary>
    private static void CreateLicense( string licenseKey )
    {
      XceedLicense newLicense = ZipLicense.CreateLicense( licenseKey, typeof( Licenser ) );

      lock( ( ( ICollection )LicenseList ).SyncRoot )
      {
        foreach( ZipLicense license in LicenseList )
        {
          if( ( license.Product == newLicense.Product )
            && ( license.VersionMajor == newLicense.VersionMajor )
            && ( license.VersionMinor == newLicense.VersionMinor ) )
          {
            LicenseList.Remove( license );
            // The break is required: Remove changes the list, and continuing the foreach would
            // make the enumerator throw InvalidOperationException.
            break;
          }
        }
        LicenseList.Add( newLicense );
      }
    }

    /// <summary>
    /// The list is shared by every caller in the process. It is written under the SyncRoot lock in
    /// CreateLicense, but VerifyLicense and the Allow* properties read it without that lock.
    /// </summary>
    private static List<XceedLicense> LicenseList = new List<XceedLicense>();
    private static string _licenseKey = string.Empty;
  }
}
