/*
 * Keeps a process-wide list of registered licenses and answers which optional features those
 * licenses unlock. Setting LicenseKey adds or replaces a license and passes the same key on to the
 * file-system and compression licensers. Feature checks first make sure at least one license
 * exists, then consult the matching Allow property. Each Allow property scans every stored license
 * and succeeds if any one of them reaches that feature's minimum product version.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.ComponentModel;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Licensing;

namespace Xceed.Ftp
{
  public static class Licenser
  {
    #region Private Static Fields

    /// <summary>
    /// Holds the licenses created so far; at most one entry per product and major/minor version,
    /// because CreateNewLicense replaces a matching entry instead of adding a second one.
    /// </summary>
    private static ArrayList LicenseList = new ArrayList();
    private static string _licenseKey = string.Empty;
    #endregion Private Static Fields

    #region Public Static Properties

    /// <summary>
    /// A null key is rejected before anything changes; otherwise the license is built first, so
    /// _licenseKey and the other licensers are only updated if creation does not throw.
    /// </summary>
    public static string LicenseKey
    {
      get
      {
        return _licenseKey;
      }
      set
      {
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        CreateNewLicense( value );

        _licenseKey = value;

        // Propagate to the abstraction layer, which will propagate to any other
        // libraries that need the license to be set.
        Xceed.FileSystem.Licenser.LicenseKey = _licenseKey;

        // Failures while passing the key to the compression licensers are swallowed, unlike the
        // file-system call above, which lets its exception through.
        try
        {
          Xceed.Compression.Licenser.LicenseKey = _licenseKey;
          Xceed.Compression.Formats.Licenser.LicenseKey = _licenseKey;
        }
        catch( System.Exception )
        {
        }
      }
    }
    #endregion Public Static Properties

    #region Public Static Methods

    /// <summary>
    /// Outside design time, an empty list gets a license created from an empty key, so the later
    /// lookups always have at least one entry to read.
    /// </summary>
    internal static void VerifyLicense()
    {
      if( ( LicenseList.Count == 0 ) &&
          ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
      {
        CreateNewLicense( string.Empty );
      }
    }

    /// <summary>
    /// Throws a license exception when the requested feature is not allowed; the message quotes the
    /// version of the most recently added license, the last entry in the list. Feature IDs without
    /// a case here always pass.
    /// </summary>
    internal static void VerifyLicense( FeatureID featureId )
    {
      VerifyLicense();

      string intallKeyMessage = null;

      switch( featureId )
      {
        case FeatureID.SSL:
          if( AllowSSL == false )
            intallKeyMessage = "SSL feature available in Xceed Ftp for .NET v2.0 or higher";
          break;
        case FeatureID.FileSystem:
          if( AllowFileSystem == false )
            intallKeyMessage = "FileSystem feature available in Xceed Ftp for .NET v2.1 or higher";
          break;
        case FeatureID.Async:
          if( AllowAsync == false )
            intallKeyMessage = "Asynchroneous features available in Xceed Ftp for .NET v2.0 or higher";
          break;
        case FeatureID.Proxies:
          if( AllowProxies == false )
            intallKeyMessage = "Proxy support available in Xceed Ftp for .NET v3.2 or higher";
          break;
        case FeatureID.QuickFtp:
          if( AllowQuickFtp == false )
            intallKeyMessage = "QuickFtp support available in Xceed Ftp for .NET v3.3 or higher";
          break;
        case FeatureID.ModeZ:
          if( AllowModeZ == false )
            intallKeyMessage = "Ftp Mode Z support available in Xceed Ftp for .NET v3.5 or higher";
          break;
        default:
          break;
      }

      if( intallKeyMessage != null )
      {
        XceedLicense license = LicenseList[ LicenseList.Count - 1 ] as XceedLicense;
        string desc = "You are using a v" + license.VersionMajor + "." + license.VersionMinor + " registered license key but are accessing the " + intallKeyMessage + ".";
        ThrowException.ThrowLicenseException( null, null, desc );
      }
    }

    [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
      Justification = "Any other exceptions to look for will be just as general." )]
    private static void CreateNewLicense( string licenseKey )
    {
      XceedLicense license = FtpLicense.CreateLicense( licenseKey, typeof( Licenser ) );

      // Locking SyncRoot keeps the search-and-replace and the add as one step when several threads
      // set keys at once.
      lock( LicenseList.SyncRoot )
      {
        // If the license already exists in the list, remove it and put the new one instead because
        // we allow overriding a license by setting it again.
        foreach( FtpLicense li in LicenseList )
        {
          if( li.Product == license.Product
            && li.VersionMajor == license.VersionMajor
            && li.VersionMinor == license.VersionMinor )
          {
            // The loop must stop right after Remove, since continuing to enumerate an ArrayList
            // after changing it throws InvalidOperationException.
            LicenseList.Remove( li );
            break;
          }
        }

        LicenseList.Add( license );
      }
    }
    #endregion Public Static Methods

    #region Internal Static Properties

    /// <summary>
    /// Each product has its own threshold, written as major &gt; M or (major == M and minor &gt;=
    /// m); e.g. with a 2.1 minimum, 2.0 fails, 2.1 and 3.0 pass. The first license that passes ends
    /// the search.
    /// </summary>
    internal static bool AllowFileSystem
    {
      get
      {
        foreach( FtpLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case ( LicenseProduct.XceedFtpNET ):
              if( license.VersionMajor > 2 || ( license.VersionMajor == 2 && license.VersionMinor >= 1 ) )
                return true;
              break;
            case ( LicenseProduct.XceedFtpNETCF ):
              if( license.VersionMajor > 3 || ( license.VersionMajor == 3 && license.VersionMinor >= 3 ) )
                return true;
              break;
            case ( LicenseProduct.XceedZipNET ):
            case ( LicenseProduct.XceedZipNETSfx ):
              if( license.VersionMajor >= 3 )
                return true;
              break;
            case ( LicenseProduct.XceedWorkflowActivitiesNET ):
              if( license.VersionMajor >= 1 )
                return true;
              break;
            default:
              break;
          }
        }

        return false;
      }
    }

    internal static bool AllowAsync
    {
      get
      {
        foreach( FtpLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case ( LicenseProduct.XceedFtpNET ):
              if( license.VersionMajor >= 2 )
                return true;
              break;
            case ( LicenseProduct.XceedFtpNETCF ):
              if( license.VersionMajor > 3 || ( license.VersionMajor == 3 && license.VersionMinor >= 3 ) )
                return true;
              break;
            case ( LicenseProduct.XceedZipNET ):
            case ( LicenseProduct.XceedZipNETSfx ):
              if( license.VersionMajor >= 3 )
                return true;
              break;
            case ( LicenseProduct.XceedWorkflowActivitiesNET ):
              if( license.VersionMajor >= 1 )
                return true;
              break;
            default:
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Built differently from the other Allow properties: the first product case leaves the switch
    /// with break only when its major version is at least 2, which reaches the return true after
    /// the switch. Every other path uses continue and moves on to the next license.
    /// </summary>
    internal static bool AllowSSL
    {
      get
      {
        foreach( FtpLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case ( LicenseProduct.XceedFtpNET ):
              if( license.VersionMajor < 2 )
                continue;
              break;
            case ( LicenseProduct.XceedZipNET ):
            case ( LicenseProduct.XceedZipNETSfx ):
              if( license.VersionMajor >= 3 )
                return true;
              continue;
            case ( LicenseProduct.XceedWorkflowActivitiesNET ):
              if( license.VersionMajor >= 1 )
                return true;
              continue;
            default:
              continue;
          }

          // Reached only through the break in the first product case, i.e. a major version of 2 or
          // more.
          return true;
        }

        return false;
      }
    }

    internal static bool AllowProxies
    {
      get
      {
        foreach( FtpLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case ( LicenseProduct.XceedZipNET ):
            case ( LicenseProduct.XceedZipNETSfx ):
            case ( LicenseProduct.XceedFtpNET ):
              if( license.VersionMajor > 3 || ( license.VersionMajor == 3 && license.VersionMinor >= 2 ) )
                return true;
              break;
            case ( LicenseProduct.XceedFtpNETCF ):
              if( license.VersionMajor > 3 || ( license.VersionMajor == 3 && license.VersionMinor >= 3 ) )
                return true;
              break;
            case ( LicenseProduct.XceedWorkflowActivitiesNET ):
              if( license.VersionMajor >= 1 )
                return true;
              break;
            default:
              break;
          }
        }

        return false;
      }
    }

    internal static bool AllowQuickFtp
    {
      get
      {
        foreach( FtpLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case ( LicenseProduct.XceedZipNET ):
            case ( LicenseProduct.XceedZipNETSfx ):
            case ( LicenseProduct.XceedFtpNET ):
            case ( LicenseProduct.XceedFtpNETCF ):
              if( license.VersionMajor > 3 || ( license.VersionMajor == 3 && license.VersionMinor >= 3 ) )
                return true;
              break;
            case ( LicenseProduct.XceedWorkflowActivitiesNET ):
              if( license.VersionMajor >= 1 )
                return true;
              break;
            default:
              break;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// The highest thresholds in this class: minor 5 of major 3 for the four grouped products, and
    /// 1.1 for the last product listed.
    /// </summary>
    internal static bool AllowModeZ
    {
      get
      {
        foreach( FtpLicense license in LicenseList )
        {
          switch( license.Product )
          {
            case ( LicenseProduct.XceedZipNET ):
            case ( LicenseProduct.XceedZipNETSfx ):
            case ( LicenseProduct.XceedFtpNET ):
            case ( LicenseProduct.XceedFtpNETCF ):
              if( license.VersionMajor > 3 || ( license.VersionMajor == 3 && license.VersionMinor >= 5 ) )
                return true;
              break;
            case ( LicenseProduct.XceedWorkflowActivitiesNET ):
              if( license.VersionMajor > 1 || ( license.VersionMajor == 1 && license.VersionMinor >= 1 ) )
                return true;
              break;
            default:
              break;
          }
        }

        return false;
      }
    }
    #endregion Internal Static Properties
  }
}
