/*
 * Checks that self-extractor prefixes are written ahead of the zip data and read back.
 * ZipWithPrefix sets the prefix and copies the shared tree into setup.exe within one batch. Tests
 * then inspect the raw bytes, have unzip and 7z test the file, and reopen it to read the prefix
 * and its settings. A module without the signature must be refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Tests.Zip;
using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Zip.Sfx;
using Xunit;

namespace Tests.ZipFeatures
{
  [Collection( "Zip" )]
  public class SfxTests : IDisposable
  {
    private readonly ZipTestFolder m_folder = new ZipTestFolder();

    public void Dispose()
    {
      m_folder.Dispose();
    }

    // A stand-in for the self-extractor executable: some code, then the
    // signature and the version (1.3, big-endian) the Xceed module carries.
    private string MakeStub()
    {
      string stubPath = m_folder.Path( "stub.exe" );
      using( FileStream stub = File.Create( stubPath ) )
      {
        // The file holds 302 bytes of code, then 6 signature bytes and 4 version bytes, 312 bytes
        // in all.
        byte[] code = Encoding.ASCII.GetBytes( "MZ" + new string( '.', 300 ) );
        stub.Write( code, 0, code.Length );
        stub.Write( new byte[] { 0x14, 0xC9, 0x2B, 0x70, 0x5C, 0x45 }, 0, 6 );
        stub.Write( new byte[] { 0x10, 0x01, 0x03, 0x00 }, 0, 4 );
      }
      return stubPath;
    }

    private string ZipWithPrefix( SfxPrefix prefix )
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "setup.exe" );
      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      // The prefix is set and the files are copied within one batch, which ends when the using
      // block disposes it.
      using( new AutoBatchUpdate( zip ) )
      {
        zip.SfxPrefix = prefix;
        new DiskFolder( source ).CopyFilesTo( zip, true, true );
      }
      return zipPath;
    }

    [Fact]
    public void SfxPrefixPutsTheStubBeforeTheArchive()
    {
      string stubPath = m_folder.Path( "plain.bin" );
      // The stub is 1000 bytes of i*7 truncated to a byte; for example, i=40 gives 280, which is
      // stored as 24.
      File.WriteAllBytes( stubPath, Enumerable.Range( 0, 1000 ).Select( i => ( byte )( i * 7 ) ).ToArray() );

      string zipPath = this.ZipWithPrefix( new SfxPrefix( new DiskFile( stubPath ) ) );

      byte[] written = File.ReadAllBytes( zipPath );
      Assert.Equal( File.ReadAllBytes( stubPath ), written.Take( 1000 ).ToArray() );
      // The zip local file header signature must come right after the 1000-byte prefix, read
      // little-endian at offset 1000.
      Assert.Equal( 0x04034b50, BitConverter.ToInt32( written, 1000 ) );
      m_folder.AssertToolsAccept( zipPath );

      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      Assert.Equal( 1000, zip.SfxPrefix.SourceModuleSize );
      Assert.Equal( "charlie", new StreamReader( zip.GetFile( "sub/c.txt" ).OpenRead() ).ReadToEnd() );
    }

    [Fact]
    public void XceedSfxPrefixWritesItsConfigurationAfterTheStub()
    {
      XceedSfxPrefix sfx = new XceedSfxPrefix( new DiskFile( this.MakeStub() ) );
      sfx.DialogMessages[ DialogMessages.Introduction ] = "Unpacking the tools.";
      // The accented character checks that non-ASCII text survives being written and read back.
      sfx.DialogStrings[ DialogStrings.Title ] = "Café setup";
      sfx.DefaultDestinationFolder = "C:\\Tools";
      sfx.ExistingFileBehavior = ExistingFileBehavior.OverwriteOlderOnly;
      sfx.RegistryKeys.Add( "HKEY_CURRENT_USER\\Software\\Tools", "Data", new byte[] { 1, 0xAB } );

      string zipPath = this.ZipWithPrefix( sfx );
      m_folder.AssertToolsAccept( zipPath );

      // The cached handlers are cleared, so the settings checked below come from reopening
      // setup.exe.
      ZipArchive.ClearCachedZipHandlers();
      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      XceedSfxPrefix read = Assert.IsType<XceedSfxPrefix>( zip.SfxPrefix );
      Assert.Equal( "Unpacking the tools.", read.DialogMessages[ DialogMessages.Introduction ] );
      Assert.Equal( "Café setup", read.DialogStrings[ DialogStrings.Title ] );
      Assert.Equal( "C:\\Tools", read.DefaultDestinationFolder );
      Assert.Equal( ExistingFileBehavior.OverwriteOlderOnly, read.ExistingFileBehavior );
      Assert.Equal( new byte[] { 1, 0xAB }, read.RegistryKeys[ 0 ].Value );
      // MakeStub rewrites stub.exe with the same 312 bytes, so the reported module size leaves out
      // the configuration written after the stub.
      Assert.Equal( new FileInfo( this.MakeStub() ).Length, read.SourceModuleSize );
    }

    [Fact]
    public void XceedSfxPrefixRefusesAModuleWithoutTheSignature()
    {
      string stubPath = m_folder.Path( "other.exe" );
      File.WriteAllBytes( stubPath, Encoding.ASCII.GetBytes( "MZ not a self-extractor" ) );

      // The constructor alone throws, because the module lacks the signature.
      Assert.Throws<InvalidSfxModuleException>( () => new XceedSfxPrefix( new DiskFile( stubPath ) ) );
    }
  }
}
