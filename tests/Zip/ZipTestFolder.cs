using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests.Zip
{
  // The zip tests share static settings (the default extra headers): they run one at a time.
  [CollectionDefinition( "Zip" )]
  public class ZipCollection
  {
  }

  // A temporary folder holding a small tree of files, and the outside zip tools.
  public class ZipTestFolder : IDisposable
  {
    public readonly string Root;

    public ZipTestFolder()
    {
      Tests.Support.Licensing.Grant();
      // A new folder for each instance, and so for each test, named with a GUID without dashes.
      this.Root = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "zip-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( this.Root );
    }

    public void Dispose()
    {
      Directory.Delete( this.Root, true );
    }

    public string Path( string relativePath )
    {
      // Tests write paths with '/'; they are turned into the platform's separator.
      return System.IO.Path.Combine( this.Root, relativePath.Replace( '/', System.IO.Path.DirectorySeparatorChar ) );
    }

    // src/a.txt, src/b.log, src/big.txt (compressible, 100 KB), src/sub/c.txt, src/sub/deep/d.txt
    public string MakeTree()
    {
      this.Write( "src/a.txt", "alpha" );
      this.Write( "src/b.log", "log line" );
      StringBuilder big = new StringBuilder();
      for( int i = 0; big.Length < 100000; i++ )
        big.Append( "line " ).Append( i % 97 ).Append( '\n' );
      this.Write( "src/big.txt", big.ToString() );
      this.Write( "src/sub/c.txt", "charlie" );
      this.Write( "src/sub/deep/d.txt", "delta" );
      return this.Path( "src" );
    }

    public void Write( string relativePath, string text )
    {
      string path = this.Path( relativePath );
      Directory.CreateDirectory( System.IO.Path.GetDirectoryName( path ) );
      File.WriteAllText( path, text );
    }

    public string Read( string relativePath )
    {
      return File.ReadAllText( this.Path( relativePath ) );
    }

    // Runs an outside tool in the test folder and returns its exit code and output.
    public int Run( string tool, string arguments, out string output )
    {
      ProcessStartInfo info = new ProcessStartInfo( tool, arguments );
      // Redirecting the output needs UseShellExecute off.
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;
      // Tools get relative names such as "made.zip", which resolve in the test folder.
      info.WorkingDirectory = this.Root;

      using( Process process = Process.Start( info ) )
      {
        // Standard error is drained asynchronously while standard output is read, so a full pipe
        // cannot block the tool.
        string error = process.StandardError.ReadToEndAsync().Result;
        output = process.StandardOutput.ReadToEnd() + error;
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    // The archive passes the tests of both Info-ZIP's unzip and 7-Zip.
    public void AssertToolsAccept( string zipPath )
    {
      string output;
      Assert.True( this.Run( "unzip", "-t \"" + zipPath + "\"", out output ) == 0, output );
      Assert.True( this.Run( "7z", "t \"" + zipPath + "\"", out output ) == 0, output );
    }
  }
}
