/*
 * Tests that write a temporary tree's files to a zip archive split into fixed-size parts, or
 * spanned over disks named by an event handler, then read it back through the library and through
 * the external 7z, zip and unzip tools. Each test builds its sources and archives inside its own
 * ZipTestFolder, and the tools run with paths relative to that folder. Before an archive is
 * reopened, ClearCachedZipHandlers is called so that it is read as it stands on disk. The tests
 * check part sizes and names, item contents, that a failed update leaves the parts unchanged,
 * central header counts, and the error that names a missing part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tests.Zip;
using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;

namespace Tests.ZipFeatures
{
  [Collection( "Zip" )]
  public class SplitSpanTests : IDisposable
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// releases.
    /// </summary>
    private readonly ZipTestFolder m_folder = new ZipTestFolder();

    public void Dispose()
    {
      m_folder.Dispose();
    }

    /// <summary>
    /// Reads the whole item through a StreamReader with its default encoding, for comparison with
    /// plain strings.
    /// </summary>
    private static string ReadText( AbstractFile file )
    {
      using( StreamReader reader = new StreamReader( file.OpenRead() ) )
        return reader.ReadToEnd();
    }

    // Random bytes do not compress: the archive is larger than the split size.
    private string MakeFiles()
    {
      string source = m_folder.MakeTree();
      // 70000 bytes from a fixed seed give the same content on every run, and more than two parts
      // of 32768 bytes, which is 65536.
      byte[] noise = new byte[ 70000 ];
      new Random( 7 ).NextBytes( noise );
      File.WriteAllBytes( Path.Combine( source, "noise.bin" ), noise );
      return source;
    }

    // The files of the source folder, in a new split archive.
    private static void WriteSplit( string source, string zipPath, SplitNameFormat format, long splitSize )
    {
      ZipArchive zip = new ZipArchive( new DiskFile( zipPath ) );
      using( new AutoBatchUpdate( zip ) )
      {
        // Both split settings are made inside the batch, before the files are copied in.
        zip.SplitNameFormat = format;
        zip.SplitSize = splitSize;
        new DiskFolder( source ).CopyFilesTo( zip, true, true );
      }
    }

    [Fact]
    public void SplitArchiveIsWrittenInPartsAndReadBackWhole()
    {
      string source = this.MakeFiles();
      string zipPath = m_folder.Path( "out/split.zip" );
      Directory.CreateDirectory( m_folder.Path( "out" ) );

      // The 70000 noise bytes plus the tree's files at 32768 per part make three parts: z01, z02
      // and the last one named .zip.
      WriteSplit( source, zipPath, SplitNameFormat.PkZip, 32768 );

      string[] parts = { "split.z01", "split.z02", "split.zip" };
      foreach( string part in parts )
        Assert.True( new FileInfo( m_folder.Path( "out/" + part ) ).Length <= 32768, part );
      Assert.False( File.Exists( m_folder.Path( "out/split.z03" ) ) );

      ZipArchive read = new ZipArchive( new DiskFile( zipPath ) );
      // Each item is read across the parts and compared with its source, as raw bytes for the
      // noise and as text for the others.
      Assert.Equal( File.ReadAllBytes( Path.Combine( source, "noise.bin" ) ), ReadAll( read.GetFile( "noise.bin" ) ) );
      Assert.Equal( m_folder.Read( "src/big.txt" ), ReadText( read.GetFile( "big.txt" ) ) );
      Assert.Equal( "delta", ReadText( read.GetFile( "sub/deep/d.txt" ) ) );

      // 7-Zip reads the parts as the volumes of one archive.
      string output;
      // Run returns the tool's exit code, and its output serves as the failure message.
      Assert.True( m_folder.Run( "7z", "t out/split.zip", out output ) == 0, output );
      Assert.Contains( "Volumes = 3", output );

      // The first part begins with the spanning signature.
      Assert.Equal( new byte[] { 0x50, 0x4B, 0x07, 0x08 }, File.ReadAllBytes( m_folder.Path( "out/split.z01" ) ).Take( 4 ) );
    }

    [Fact]
    public void SplitArchiveUpdatedWholeOrNotAtAll()
    {
      string source = this.MakeFiles();
      string zipPath = m_folder.Path( "out/split.zip" );
      Directory.CreateDirectory( m_folder.Path( "out" ) );
      m_folder.Write( "new.txt", "the new one" );

      WriteSplit( source, zipPath, SplitNameFormat.WinZip, 20000 );

      // Read as it stands on disk, with only the split size given again.
      ZipArchive.ClearCachedZipHandlers();
      // The name format is not set again here; the parts are still found from the .zip file.
      ZipArchive again = new ZipArchive( new DiskFile( zipPath ) );
      again.SplitSize = 20000;

      // An update that fails leaves the parts as they were.
      string[] parts = Directory.GetFiles( m_folder.Path( "out" ) );
      byte[][] before = parts.Select( File.ReadAllBytes ).ToArray();
      ZipEvents events = new ZipEvents();
      // Throwing while new.txt is being built makes EndUpdate fail after the new item has been
      // queued.
      events.BuildingZipItemProgression += ( sender, e ) =>
      {
        if( e.CurrentItem.Name == "new.txt" )
          throw new InvalidOperationException( "stop" );
      };
      again.BeginUpdate( events, null );
      new DiskFile( m_folder.Path( "new.txt" ) ).CopyTo( events, null, again, true );
      // ToString includes inner exceptions, so "stop" is found even if the library wraps the
      // handler's exception.
      Assert.Contains( "stop", Assert.ThrowsAny<Exception>( () => again.EndUpdate( events, null ) ).ToString() );
      // The same file names, in the same order, with the same bytes as before the failed update.
      Assert.Equal( parts, Directory.GetFiles( m_folder.Path( "out" ) ) );
      Assert.Equal( before, parts.Select( File.ReadAllBytes ).ToArray() );

      // The update gives a split archive with the old and the new items.
      new DiskFile( m_folder.Path( "new.txt" ) ).CopyTo( again, true );

      string output;
      Assert.True( m_folder.Run( "7z", "t out/split.zip", out output ) == 0, output );
      Assert.Contains( "Volumes = 4", output );
      Assert.Contains( "Files: 7", output );
      // -so writes the item to standard output; StartsWith allows for any text that follows it.
      Assert.True( m_folder.Run( "7z", "e -so out/split.zip new.txt", out output ) == 0, output );
      Assert.StartsWith( "the new one", output );
      Assert.True( m_folder.Run( "7z", "e -so out/split.zip a.txt", out output ) == 0, output );
      Assert.StartsWith( "alpha", output );
    }

    // Many small items: local headers, and a central directory that begins two disks
    // before the last, fall across the ends of the parts.
    [Fact]
    public void SplitArchiveOfManyItemsRecordsLocalHeadersWhereTheyLie()
    {
      // The content is "item i" plus the first 1 to 4 characters of " abcd": for i = 5, 5 % 4 = 1
      // takes " a", giving "item 5 a"; for i = 0 it is "item 0 ".
      for( int i = 0; i < 1200; i++ )
        m_folder.Write( "many/f" + i.ToString( "0000" ) + ".txt", "item " + i + " abcd".Substring( 0, 1 + i % 4 ) );

      WriteSplit( m_folder.Path( "many" ), m_folder.Path( "m.zip" ), SplitNameFormat.WinZip, 65536 );

      string output;
      Assert.True( m_folder.Run( "7z", "t m.zip", out output ) == 0, output );
      // zip -s 0 joins the parts into one whole archive, which unzip then tests on its own.
      Assert.True( m_folder.Run( "zip", "-s 0 m.zip --out whole.zip", out output ) == 0, output );
      Assert.True( m_folder.Run( "unzip", "-t whole.zip", out output ) == 0, output );

      // The ending header counts the central headers that lie on its own disk, the last.
      byte[] last = File.ReadAllBytes( m_folder.Path( "m.zip" ) );
      // Counts every occurrence of the central directory header signature in the last part.
      int onLastDisk = Enumerable.Range( 0, last.Length - 3 ).Count( i => last[ i ] == 0x50 && last[ i + 1 ] == 0x4B && last[ i + 2 ] == 1 && last[ i + 3 ] == 2 );
      // With no archive comment, the end-of-central-directory record is the last 22 bytes, and its
      // offset 8 holds the number of central directory entries on this disk.
      Assert.Equal( onLastDisk, BitConverter.ToUInt16( last, last.Length - 22 + 8 ) );

      ZipArchive.ClearCachedZipHandlers();
      ZipArchive again = new ZipArchive( new DiskFile( m_folder.Path( "m.zip" ) ) );
      // Every item is extracted from the reopened parts and compared with the file it came from.
      again.CopyFilesTo( new DiskFolder( m_folder.Path( "back" ) ), true, true );
      for( int i = 0; i < 1200; i++ )
        Assert.Equal( m_folder.Read( "many/f" + i.ToString( "0000" ) + ".txt" ), m_folder.Read( "back/f" + i.ToString( "0000" ) + ".txt" ) );

      // An item added later, with the split name format and size given again.
      m_folder.Write( "new.txt", "the new one" );
      using( new AutoBatchUpdate( again ) )
      {
        again.SplitNameFormat = SplitNameFormat.WinZip;
        again.SplitSize = 65536;
        new DiskFile( m_folder.Path( "new.txt" ) ).CopyTo( again, true );
      }
      Assert.True( m_folder.Run( "7z", "t m.zip", out output ) == 0, output );
      // 1200 items written at first plus new.txt.
      Assert.Contains( "Files: 1201", output );
    }

    [Fact]
    public void MissingPartOfSplitArchiveIsNamed()
    {
      string source = this.MakeFiles();
      // With parts of 20000 bytes the 70000 noise bytes need at least four parts, so arch.z02
      // exists and is deleted.
      WriteSplit( source, m_folder.Path( "arch.zip" ), SplitNameFormat.WinZip, 20000 );
      File.Delete( m_folder.Path( "arch.z02" ) );
      ZipArchive.ClearCachedZipHandlers();

      ZipArchive lost = new ZipArchive( new DiskFile( m_folder.Path( "arch.zip" ) ) );
      Exception error = Assert.ThrowsAny<Exception>( () => lost.CopyFilesTo( new DiskFolder( m_folder.Path( "out" ) ), true, true ) );
      Assert.Contains( "Disk 2 of the zip file is required.", error.ToString() );
    }

    /// <summary>
    /// Copies the whole item into memory and returns its bytes.
    /// </summary>
    private static byte[] ReadAll( AbstractFile file )
    {
      using( Stream stream = file.OpenRead() )
      {
        MemoryStream copy = new MemoryStream();
        stream.CopyTo( copy );
        return copy.ToArray();
      }
    }

    [Fact]
    public void SpannedArchiveAsksForEachDisk()
    {
      string source = this.MakeFiles();
      Directory.CreateDirectory( m_folder.Path( "disks" ) );
      string zipPath = m_folder.Path( "disks/last.zip" );

      List<string> asked = new List<string>();
      ZipEvents events = new ZipEvents();
      // Each request is recorded as its reason and disk number. When the action arrives as Fail,
      // the handler names disks/diskN.zip for that disk and asks the library to continue;
      // otherwise it leaves the action as it is.
      events.DiskRequired += ( sender, e ) =>
      {
        asked.Add( e.Reason + " " + e.DiskNumber );
        if( e.Action == DiskRequiredAction.Fail )
        {
          e.ZipFile = new DiskFile( m_folder.Path( "disks/disk" + e.DiskNumber + ".zip" ) );
          e.Action = DiskRequiredAction.Continue;
        }
      };

      // The same events are given to the constructor and to the update, so the handler is called
      // both while writing and while reading.
      ZipArchive zip = new ZipArchive( events, null, new DiskFile( zipPath ) );
      zip.BeginUpdate( events, null );
      zip.AllowSpanning = true;
      // With spanning allowed, 40000 bytes per disk and more than 70000 bytes of data, the handler
      // is asked for two disks.
      zip.SplitSize = 40000;
      new DiskFolder( source ).CopyFilesTo( events, null, zip, true, true );
      zip.EndUpdate( events, null );

      // The first disk is the one named by the handler, the last one is the zip file.
      Assert.Equal( new[] { "Updating 1", "Updating 2" }, asked );
      Assert.True( new FileInfo( m_folder.Path( "disks/disk1.zip" ) ).Length <= 40000 );
      Assert.True( File.Exists( zipPath ) );

      asked.Clear();
      // Reading noise.bin starts from the first disk, which the handler supplies again.
      ZipArchive read = new ZipArchive( events, null, new DiskFile( zipPath ) );
      using( Stream noise = read.GetFile( "noise.bin" ).OpenRead( events, null, FileShare.Read ) )
      {
        MemoryStream copy = new MemoryStream();
        noise.CopyTo( copy );
        Assert.Equal( File.ReadAllBytes( Path.Combine( source, "noise.bin" ) ), copy.ToArray() );
      }
      Assert.Equal( "alpha", ReadText( read.GetFile( "a.txt" ) ) );
      Assert.Equal( "Reading 1", asked[ 0 ] );

      // Without an answer, a disk that cannot be found fails the reading.
      File.Delete( m_folder.Path( "disks/disk1.zip" ) );
      // This archive has no events, so no handler can answer the request for disk 1.
      ZipArchive lost = new ZipArchive( new DiskFile( zipPath ) );
      Exception error = Assert.ThrowsAny<Exception>( () => ReadAll( lost.GetFile( "noise.bin" ) ) );
      Assert.Contains( "Disk 1 of the zip file is required.", error.ToString() );
    }
  }
}
