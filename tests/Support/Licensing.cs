using System;
using System.Collections;
using System.Reflection;

namespace Tests.Support
{
  // Tests begin behind the licence check: no key is made; a licence object for version 5.7 of
  // each library's product is put into each Licenser's private list.
  public static class Licensing
  {
    private static readonly object s_lock = new object();
    private static bool s_done;

    public static void Grant()
    {
      lock( s_lock )
      {
        if( s_done )
          return;

        Assembly xceed = typeof( Xceed.Compression.CompressedStream ).Assembly;
        Add( xceed, "Xceed.Compression.Licenser", "Xceed.Compression.CompressionLicense", "XceedZipNET" );
        Add( xceed, "Xceed.Compression.Formats.Licenser", "Xceed.Compression.Formats.CompressionFormatsLicense", "XceedZipNET" );
        Add( xceed, "Xceed.FileSystem.Licenser", "Xceed.FileSystem.FileSystemLicense", "XceedZipNET" );
        Add( xceed, "Xceed.Zip.Licenser", "Xceed.Zip.ZipLicense", "XceedZipNET" );
        Add( xceed, "Xceed.Zip.ReaderWriter.Licenser", "Xceed.Zip.ReaderWriter.ReaderWriterLicense", "XceedZipNET" );
        Add( xceed, "Xceed.Ftp.Licenser", "Xceed.Ftp.FtpLicense", "XceedFtpNET" );
        s_done = true;
      }
    }

    private static void Add( Assembly assembly, string licenserName, string licenseName, string product )
    {
      Type licenseType = assembly.GetType( licenseName, true );
      object license = Activator.CreateInstance( licenseType, true );
      Type baseType = assembly.GetType( "Xceed.Utils.Licensing.XceedLicense", true );
      Type productType = assembly.GetType( "Xceed.Utils.Licensing.LicenseProduct", true );
      Set( baseType, license, "m_product", Enum.Parse( productType, product ) );
      Set( baseType, license, "m_versionMajor", 5 );
      Set( baseType, license, "m_versionMinor", 7 );

      Type licenser = assembly.GetType( licenserName, true );
      IList list = ( IList )licenser.GetField( "LicenseList", BindingFlags.NonPublic | BindingFlags.Static ).GetValue( null );
      lock( list.SyncRoot )
        list.Add( license );
    }

    private static void Set( Type type, object target, string field, object value )
    {
      type.GetField( field, BindingFlags.NonPublic | BindingFlags.Instance ).SetValue( target, value );
    }
  }
}
