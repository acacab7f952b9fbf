/*
 * Keeps the licenses registered for the compression library and checks that one of them covers the
 * algorithm a compressor is about to use. Setting LicenseKey turns the key into a license through
 * CompressionLicense.CreateLicense and stores it in a shared static list, replacing any entry with
 * the same product and version. VerifyLicense(FeatureID) first fills the list from an empty key
 * when it is empty and not at design time. It then asks the matching Allow property, which returns
 * true when any listed license is of a product and version that includes the feature. If none
 * does, a license exception quotes the version of the last license in the list.
 */
using
System;

using
System.Collections;

using
System.ComponentModel;

using
System.Collections.Generic;

using
System.Threading;

using
Xceed.Utils.Licensing;

using
Xceed.Utils.Exceptions;




namespace Xceed.Compression
{
  public static class Licenser
  {
      #region private static fields
      
      /// <summary>
      /// Only read by the getter; it holds the last key whose license was created without throwing,
      /// and it starts empty.
      /// </summary>
      static string _licenseKey = string.Empty;
      
      /// <summary>
      /// Every license accepted so far, at most one per product and major.minor version. Entries
      /// stay in the order they were added or replaced, so the last one is the most recent.
      /// Additions are serialized by locking on the list's SyncRoot in CreateLicense.
      /// </summary>
      private static List<XceedLicense> LicenseList = new List<XceedLicense>();
      
      #endregion
      
      #region public static properties
      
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
          
          // The license is built before the field is assigned, so if CreateLicense throws, the
          // getter keeps returning the previous key. Setting several keys registers several
          // licenses, and a feature is allowed if any one of them grants it.
          CreateLicense( value );
        
          _licenseKey = value;
        }
      }
      
      #endregion
      
      #region internal static methods
      
      /// <summary>
      /// Registers a license from an empty key the first time a check runs with none set. At design
      /// time nothing is created, so the list can stay empty.
      /// </summary>
      internal static void VerifyLicense()
      {
        if( LicenseList.Count == 0 )
        {
          if( LicenseManager.UsageMode != LicenseUsageMode.Designtime )
          {
            CreateLicense( string.Empty );
          }
        }
      }

        internal static void VerifyLicense( FeatureID featureId )
        {
        VerifyLicense();
      
          // The list is still empty at design time; in that case no feature check is made.
          if( LicenseList.Count == 0 )
          {
            return;
          }
        
          // Feature IDs that have no case here pass without any check.
          switch( featureId )
          {
              case FeatureID.Deflate64:
                if( !Licenser.AllowDeflate64 )
                {
                  // The message quotes the major and minor version of the last license in the
                  // list, which is the one most recently added or replaced.
                  ThrowException.ThrowLicenseException( null, null, "You are using a v" + LicenseList[ LicenseList.Count - 1 ].VersionMajor + "." + LicenseList[ LicenseList.Count - 1 ].VersionMinor + " registered license key but are accessing the Deflate64 feature available in Xceed Zip for .NET v2.0 or higher." );
                }
                break;
              
              case FeatureID.BZip2_BWT:
                if( !Licenser.AllowBZip2_BWT )
                {
                  ThrowException.ThrowLicenseException( null, null, "You are using a v" + LicenseList[ LicenseList.Count - 1 ].VersionMajor + "." + LicenseList[ LicenseList.Count - 1 ].VersionMinor + " registered license key but are accessing the BZip2 and BWT feature available in Xceed Zip for .NET v3.4 or higher." );
                }
                break;
              
              case FeatureID.PPMd:
                if( !Licenser.AllowPPMd )
                {
                  ThrowException.ThrowLicenseException( null, null, "You are using a v" + LicenseList[ LicenseList.Count - 1 ].VersionMajor + "." + LicenseList[ LicenseList.Count - 1 ].VersionMinor + " registered license key but are accessing the PPMd feature available in Xceed Zip for .NET v3.5 or higher." );
                }
                break;

            case FeatureID.LZMA:
                if( !Licenser.AllowLZMA )
                {
                  ThrowException.ThrowLicenseException( null, null, "You are using a v" + LicenseList[ LicenseList.Count - 1 ].VersionMajor + "." + LicenseList[ LicenseList.Count - 1 ].VersionMinor + " registered license key but are accessing the LZMA compression is available in Xceed Zip for .NET v4.1 or higher." );
                }
                break;
          }
        }
        
      #endregion
      
      #region private static properties
      
      /// <summary>
      /// Returns true as soon as one license qualifies. A license whose product has no case, or
      /// whose version is too low, only ends the switch, and the loop moves on to the next license.
      /// An empty list gives false.
      /// </summary>
      internal static bool AllowDeflate64
      {
        get
        {
          foreach( XceedLicense license in LicenseList )
          {
            switch( license.Product )
            {
                case LicenseProduct.XceedZipNET:
                case LicenseProduct.XceedFtpNET:
                case LicenseProduct.XceedZipXamarin:
                {
                  if( license.VersionMajor > 1 )
                  {
                    return true;
                  }
                  break;
                }
                case LicenseProduct.XceedZipJ:
                {
                  if( license.VersionMajor > 2 )
                  {
                    return true;
                  }
                  break;
                }
                case LicenseProduct.XceedZipNativeC:
                {
                  // For this product, version 3.4 fails because its minor version 4 is below 5;
                  // versions 3.5 and 4.0 pass.
                  if( ( license.VersionMajor > 3 )
                    || ( ( license.VersionMajor == 3 ) && ( license.VersionMinor >= 5 ) ) )
                  {
                    return true;
                  }
                  break;
                }

                case LicenseProduct.XceedZipComponent:
                {
                  if( license.VersionMajor > 0 )
                  {
                    return true;
                  }
                  break;
                }
              
                case LicenseProduct.XceedRealTimeZipSilverlight:
                case LicenseProduct.XceedRealTimeZipPhone:
                case LicenseProduct.XceedRealTimeZip:
                case LicenseProduct.XceedRealTimeZipCF:
                {
                  if( license.VersionMajor > 0 )
                  {
                    return true;
                  }
                  break;
                }
                // This product grants Deflate64 at every version.
                case LicenseProduct.XceedZipNETCF:
                {
                  return true;
                }
            }
          }
          
          return false;
        }
      }

      /// <summary>
      /// Uses the same any-license rule as AllowDeflate64. The first four products need version 3.4
      /// or later: 3.3 fails, while 3.4 and 4.0 pass. The remaining listed groups need major
      /// version 1 or more, and products absent from the switch never grant the feature.
      /// </summary>
      internal static bool AllowBZip2_BWT
      {
        get
        {
          foreach( XceedLicense license in LicenseList )
          {
            switch( license.Product )
            {
              case LicenseProduct.XceedZipNET:
              case LicenseProduct.XceedZipNETCF:
              case LicenseProduct.XceedFtpNET:
              case LicenseProduct.XceedZipXamarin:
              {
                if( ( license.VersionMajor > 3 ) ||
                  ( ( license.VersionMajor == 3 ) && ( license.VersionMinor >= 4 ) ) )
                {
                  return true;
                }
                break;
              }

              case LicenseProduct.XceedZipComponent:
              {
                if( license.VersionMajor > 0 )
                {
                  return true;
                }
                break;
              }
              
              case LicenseProduct.XceedRealTimeZipSilverlight:
              case LicenseProduct.XceedRealTimeZipPhone:
              case LicenseProduct.XceedRealTimeZip:
              case LicenseProduct.XceedRealTimeZipCF:
              {
                if( license.VersionMajor > 0 )
                {
                  return true;
                }
                break;
              }
            }
          }
          
          return false;
        }
      }
      
      /// <summary>
      /// The first three products need version 3.5 or later. The component product needs 1.1 or
      /// later: 1.0 fails, while 1.1 and 2.0 pass. Products absent from this switch never grant
      /// PPMd, even if another Allow property accepts them.
      /// </summary>
      internal static bool AllowPPMd
      {
        get
        {
          foreach( XceedLicense license in LicenseList )
          {
            switch( license.Product )
            {
              case LicenseProduct.XceedZipNET:
              case LicenseProduct.XceedFtpNET:
              case LicenseProduct.XceedZipXamarin:
              {
                if( ( license.VersionMajor > 3 ) ||
                  ( ( license.VersionMajor == 3 ) && ( license.VersionMinor >= 5 ) ) )
                {
                  return true;
                }
                break;
              }
              
              case LicenseProduct.XceedZipComponent:
              {
                if( ( license.VersionMajor > 1 ) ||
                  ( ( license.VersionMajor == 1 ) && ( license.VersionMinor >= 1 ) ) )
                {
                  return true;
                }
                break;
              }
              
              case LicenseProduct.XceedRealTimeZipSilverlight:
              case LicenseProduct.XceedRealTimeZipPhone:
              case LicenseProduct.XceedRealTimeZip:
              case LicenseProduct.XceedRealTimeZipCF:
              {
                if( license.VersionMajor > 0 )
                {
                  return true;
                }
                break;
              }
            }
          }
          
          return false;
        }
      }

        /// <summary>
        /// The first four products need version 4.1 or later: 4.0 fails on the minor version, while
        /// 4.1 and 5.0 pass. The other listed groups need major version 1 or more.
        /// </summary>
        internal static bool AllowLZMA
        {
            get
            {
                foreach( XceedLicense license in LicenseList )
                {
                    switch( license.Product )
                    {
                        case LicenseProduct.XceedZipNET:
                        case LicenseProduct.XceedZipNETCF:
                        case LicenseProduct.XceedFtpNET:
                        case LicenseProduct.XceedZipXamarin:
                            {
                                if( ( license.VersionMajor > 4 ) ||
                                  ( ( license.VersionMajor == 4 ) && ( license.VersionMinor >= 1 ) ) )
                                {
                                    return true;
                                }
                                break;
                            }

                        case LicenseProduct.XceedZipComponent:
                            {
                                if( license.VersionMajor > 0 )
                                {
                                    return true;
                                }
                                break;
                            }

                        case LicenseProduct.XceedRealTimeZipSilverlight:
                        case LicenseProduct.XceedRealTimeZipPhone:
                        case LicenseProduct.XceedRealTimeZip:
                        case LicenseProduct.XceedRealTimeZipCF:
                            {
                                if( license.VersionMajor > 0 )
                                {
                                    return true;
                                }
                                break;
                            }
                    }
                }

                return false;
            }
        }

        #endregion
      
      #region private static methods
      
      /// <summary>
      /// Builds the license, then inside the lock drops any entry with the same product, major and
      /// minor version and appends the new one. Setting the same key again therefore keeps a single
      /// entry and moves it to the end of the list.
      /// </summary>
      private static void CreateLicense( string licenseKey )
      {
        // Created outside the lock; if this call throws, the list is left unchanged.
        XceedLicense licenseToAdd = CompressionLicense.CreateLicense( licenseKey, typeof( Licenser ) );
        
        lock( ( ( ICollection )LicenseList ).SyncRoot )
        {
          // The foreach casts each entry to CompressionLicense.
          foreach( CompressionLicense currentLicense in LicenseList )
          {
            if( ( currentLicense.Product == licenseToAdd.Product )
              && ( currentLicense.VersionMajor == licenseToAdd.VersionMajor )
              && ( currentLicense.VersionMinor == licenseToAdd.VersionMinor ) )
            {
              LicenseList.Remove( currentLicense );
              // Leaving the loop right after Remove is required, because a List enumerator throws
              // InvalidOperationException once the list has changed. Since every addition goes
              // through this replacement, at most one entry can match.
              break;
            }
          }
          
          LicenseList.Add( licenseToAdd );
        }
      }

      #endregion
    }
}
