/*
 * Starts the Python test server as a child process over a new temporary root and stops it on
 * Dispose. The constructor reads standard output until the line "ready" appears, taking the FTP
 * port from a line starting with "ftp" and the proxy port from a line starting with "proxy".
 * Dispose closes standard input and waits up to ten seconds, killing the process if it is still
 * running. It then deletes the root with everything the tests put in it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests.Ftp
{
  // Runs ftp_server.py (Debian's pyftpdlib) on 127.0.0.1 over a fresh temporary root folder.
  public sealed class FtpServer : IDisposable
  {
    public const string User = "test";
    public const string Password = "secret";

    private readonly Process m_process;

    public FtpServer( bool proxy = false )
      : this( proxy ? "--proxy" : "" )
    {
    }

    // One of the script's options: "--tls", "--implicit" or "--modez".
    public FtpServer( string option )
    {
      Root = Path.Combine( Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( Root );

      string script = FindScript();
      // The script and root paths are quoted, so paths with spaces reach the script as single
      // arguments.
      ProcessStartInfo info = new ProcessStartInfo( "/usr/bin/python3", "\"" + script + "\" \"" + Root + "\" " + option );
      info.UseShellExecute = false;
      info.RedirectStandardInput = true;
      info.RedirectStandardOutput = true;
      m_process = Process.Start( info );

      string line;
      while( ( line = m_process.StandardOutput.ReadLine() ) != "ready" )
      {
        // A null line means the output ended before "ready", as when the process exits early.
        if( line == null )
          throw new InvalidOperationException( "The FTP server did not start." );

        // Other lines are ignored, and a port that is never reported stays 0.
        string[] parts = line.Split( ' ' );
        if( parts[ 0 ] == "ftp" )
          Port = int.Parse( parts[ 1 ] );
        else if( parts[ 0 ] == "proxy" )
          ProxyPort = int.Parse( parts[ 1 ] );
      }
    }

    public string Root { get; private set; }

    public int Port { get; private set; }

    public int ProxyPort { get; private set; }

    // The script stays in the source tree, above the test binaries.
    private static string FindScript()
    {
      // Walks from the folder of the binaries up to the file system root, checking each level for
      // Ftp/ftp_server.py.
      for( DirectoryInfo folder = new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory ); folder != null; folder = folder.Parent )
      {
        string script = Path.Combine( folder.FullName, "Ftp", "ftp_server.py" );
        if( File.Exists( script ) )
          return script;
      }

      throw new FileNotFoundException( "ftp_server.py was not found above the test binaries." );
    }

    public string PathOf( string name )
    {
      return Path.Combine( Root, name );
    }

    public void Dispose()
    {
      try
      {
        m_process.StandardInput.Close();
        if( !m_process.WaitForExit( 10000 ) )
          m_process.Kill();
      }
      finally
      {
        // This runs even if waiting or killing throws, so the process handle is released and the
        // root is removed.
        m_process.Dispose();
        Directory.Delete( Root, true );
      }
    }
  }
}
