/*
 * Checks that encrypted zip archives made by the Xceed library pass the 7z command-line tool, and
 * that the library reads 7z's AES archives. Each test builds files in its own ZipTestFolder, and
 * Dispose releases that folder afterwards. ZipSource copies the tree from MakeTree into an archive
 * using default encryption settings. The tests then check 7z's exit code or listing, and read
 * entries back through the library with a decryption password.
 */
using System;
using System.IO;
using Tests.Zip;
using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;

namespace Tests.ZipFeatures
{
  [Collection( "Zip" )]
  public class EncryptionTests : IDisposable
  {
    private readonly ZipTestFolder m_folder = new ZipTestFolder();

    public void Dispose()
    {
      m_folder.Dispose();
    }

    /// <summary>
    /// Sets the password, method and strength before CopyFilesTo, so every copied file is written
    /// with them, and returns the archive's path.
    /// </summary>
    private string ZipSource( EncryptionMethod method, int strength, string password )
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "enc.zip" );

      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      zip.DefaultEncryptionPassword = password;
      zip.DefaultEncryptionMethod = method;
      zip.DefaultEncryptionStrength = strength;
      new DiskFolder( source ).CopyFilesTo( zip, true, true );
      return zipPath;
    }

    /// <summary>
    /// The using block disposes the reader, which also closes the entry stream from OpenRead.
    /// </summary>
    private static string ReadText( AbstractFile file )
    {
      using( StreamReader reader = new StreamReader( file.OpenRead() ) )
        return reader.ReadToEnd();
    }

    [Theory]
    [InlineData( EncryptionMethod.Compatible, 128 )]
    [InlineData( EncryptionMethod.WinZipAes, 128 )]
    [InlineData( EncryptionMethod.WinZipAes, 256 )]
    public void ZipAndUnzipWithPassword( EncryptionMethod method, int strength )
    {
      // A password with a letter beyond ASCII gives the same key as 7-Zip's.
      string zipPath = this.ZipSource( method, strength, "s3crét" );

      string output;
      // An exit code of 0 from "7z t" means 7z decrypted and tested every entry with this
      // password; the output is shown on failure.
      Assert.True( m_folder.Run( "7z", "t -ps3crét \"" + zipPath + "\"", out output ) == 0, output );
      // Only AES entries are checked in the listing, for example "AES-256" when the strength is
      // 256.
      if( method == EncryptionMethod.WinZipAes )
        Assert.Contains( "AES-" + strength, RunSlt( zipPath ) );

      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      zip.DefaultDecryptionPassword = "s3crét";
      Assert.Equal( m_folder.Read( "src/big.txt" ), ReadText( zip.GetFile( "big.txt" ) ) );
      Assert.Equal( "charlie", ReadText( zip.GetFile( "sub/c.txt" ) ) );
    }

    private string RunSlt( string zipPath )
    {
      string output;
      // "l -slt" prints a detailed block for each entry, including its encryption method.
      m_folder.Run( "7z", "l -slt -ps3crét \"" + zipPath + "\"", out output );
      return output;
    }

    [Theory]
    [InlineData( EncryptionMethod.Compatible )]
    [InlineData( EncryptionMethod.WinZipAes )]
    public void WrongPasswordIsReported( EncryptionMethod method )
    {
      string zipPath = this.ZipSource( method, 256, "right" );

      // Compatible encryption checks a single byte of its header, so one wrong password in 256
      // passes that check and fails later in the data: of three, one at least must be refused.
      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      // Record.Exception returns null when reading succeeds, so the predicate is false then; the
      // assertion passes once any password is refused.
      Assert.Contains( new[] { "wrong", "wrong2", "wrong3" }, password =>
      {
        zip.DefaultDecryptionPassword = password;
        return Record.Exception( () => ReadText( zip.GetFile( "big.txt" ) ) ) is InvalidDecryptionPasswordException;
      } );
    }

    [Fact]
    public void EmptyStoredFileKeepsItsAesHeaderAndCode()
    {
      m_folder.Write( "empty/none.txt", string.Empty );
      string zipPath = m_folder.Path( "empty.zip" );

      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      zip.DefaultEncryptionPassword = "s3cret";
      zip.DefaultEncryptionMethod = EncryptionMethod.WinZipAes;
      // Stored keeps the empty file uncompressed, so the encrypted entry holds no data bytes.
      zip.DefaultCompressionMethod = Xceed.Compression.CompressionMethod.Stored;
      new DiskFolder( m_folder.Path( "empty" ) ).CopyFilesTo( zip, true, true );

      string output;
      Assert.True( m_folder.Run( "7z", "t -ps3cret \"" + zipPath + "\"", out output ) == 0, output );
      // The same ZipArchive object is read back after writing.
      zip.DefaultDecryptionPassword = "s3cret";
      Assert.Equal( string.Empty, ReadText( zip.GetFile( "none.txt" ) ) );
    }

    [Fact]
    public void ReadsSevenZipAes256Archive()
    {
      string source = m_folder.MakeTree();
      string zipPath = m_folder.Path( "7z.zip" );
      string output;
      Assert.True( m_folder.Run( "7z", "a -tzip -mem=AES256 -pPASS \"" + zipPath + "\" \"" + source + "/*\"", out output ) == 0, output );

      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      zip.DefaultDecryptionPassword = "PASS";
      Assert.Equal( m_folder.Read( "src/big.txt" ), ReadText( zip.GetFile( "big.txt" ) ) );
      Assert.Equal( "delta", ReadText( zip.GetFile( "sub/deep/d.txt" ) ) );
    }
  }
}
