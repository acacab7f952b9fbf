using System;
using System.ComponentModel;
using System.IO;
using Xceed.Ftp;
using Xceed.Zip;

namespace XceedExample
{
  // Zips a folder with QuickZip, lists the archive, and sends it to an FTP server with QuickFtp.
  // Usage: XceedExample.exe LICENSE-KEY FOLDER ZIPFILE HOST PORT USER PASSWORD [REMOTE-FOLDER]
  public static class Program
  {
    public static int Main( string[] args )
    {
      if( args.Length < 7 )
      {
        Console.Error.WriteLine( "Usage: XceedExample.exe LICENSE-KEY FOLDER ZIPFILE HOST PORT USER PASSWORD [REMOTE-FOLDER]" );
        return 2;
      }

      try
      {
        // The key is set as a caller does; an invalid key stops here with the license check's message.
        Xceed.Zip.Licenser.LicenseKey = args[ 0 ];
        Xceed.Ftp.Licenser.LicenseKey = args[ 0 ];

        string folder = Path.GetFullPath( args[ 1 ] );
        string zipFileName = Path.GetFullPath( args[ 2 ] );

        QuickZip.Zip( zipFileName, true, true, false, Path.Combine( folder, "*" ) );

        foreach( QuickZipItem item in QuickZip.GetZipContents( zipFileName, true, "*" ) )
          Console.WriteLine( "{0,10} {1,10} {2}", item.Size, item.CompressedSize, item.FullName );

        string remoteFolder = ( args.Length > 7 ) ? args[ 7 ] : string.Empty;
        QuickFtp.Send( args[ 3 ], int.Parse( args[ 4 ] ), args[ 5 ], args[ 6 ], remoteFolder, zipFileName );
        Console.WriteLine( "Sent {0} to {1}:{2}/{3}", Path.GetFileName( zipFileName ), args[ 3 ], args[ 4 ], remoteFolder );
        return 0;
      }
      catch( LicenseException ex )
      {
        Console.Error.WriteLine( ex.Message );
        return 1;
      }
    }
  }
}
