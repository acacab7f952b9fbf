/*
 * Keeps the same kind of license list as the zip licenser, but builds ReaderWriterLicense objects
 * and forwards the key only to the compression licenser. CreateLicense replaces any license with
 * the same product, major and minor version and appends the new one. VerifyLicense(FeatureID) only
 * makes sure a license exists and makes no per-feature check, so every FeatureID passes once the
 * list is filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Compression;
using Xceed.Utils.Licensing;

namespace Xceed.Zip.ReaderWriter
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
                if( value == null )
                    throw new ArgumentNullException( "LicenseKey" );

                CreateLicense( value );
                _licenseKey = value;

                // Compression
                Xceed.Compression.Licenser.LicenseKey = _licenseKey;
            }
        }

        /// <summary>
        /// When no license has been created yet, a license is built from an empty key, except at
        /// design time, where the list can stay empty.
        /// </summary>
        static internal void VerifyLicense()
        {
            if( ( LicenseList.Count == 0 ) && ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
                CreateLicense( string.Empty );
        }

        static internal void VerifyLicense( FeatureID featureId )
        {
            VerifyLicense();
            if( LicenseList.Count == 0 )
                return;
        }

        /// <summary>
        /// Returns false as soon as one held license is not a trial; an empty list yields true.
        /// </summary>
        static internal bool IsTrial
        {
            get
            {
                foreach( ReaderWriterLicense license in LicenseList )
                {
                    if( !license.IsTrial )
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The key is parsed outside the lock; only the swap into the shared list is guarded by its
        /// SyncRoot.
        /// </summary>
        private static void CreateLicense( string licenseKey )
        {
            XceedLicense newLicense = ReaderWriterLicense.CreateLicense( licenseKey, typeof( Licenser ) );

            lock( ( ( ICollection )LicenseList ).SyncRoot )
            {
                foreach( ReaderWriterLicense license in LicenseList )
                {
                    if( ( license.Product == newLicense.Product )
                      && ( license.VersionMajor == newLicense.VersionMajor )
                      && ( license.VersionMinor == newLicense.VersionMinor ) )
                    {
                        LicenseList.Remove( license );
                        // The break is required: Remove changes the list, and continuing the
                        // foreach would make the enumerator throw InvalidOperationException.
                        break;
                    }
                }
                LicenseList.Add( newLicense );
            }
        }

        /// <summary>
        /// The list is shared by every caller in the process. It is written under the SyncRoot
        /// lock, but VerifyLicense and IsTrial read it without that lock.
        /// </summary>
        private static List<XceedLicense> LicenseList = new List<XceedLicense>();

        // License key for the module
        private static string _licenseKey = string.Empty;
    }
}
