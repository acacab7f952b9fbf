/*
 * Checks folders and files that live only in memory. It covers creation through nested paths, byte
 * content, renames of files and folders, copies and moves between folders, a refused rename onto
 * an existing name, and reads being blocked while a write is open. The last test copies from a
 * real disk folder, and it is the only one that touches disk; it removes its temporary folder in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xceed.FileSystem;
using Xunit;

namespace Tests.FileSystem
{
  public class MemoryItemTests
  {
    public MemoryItemTests()
    {
      Tests.Support.Licensing.Grant();
    }

    [Fact]
    public void MemoryFileAndFolderLifeCycle()
    {
      MemoryFolder root = new MemoryFolder();
      AbstractFile file = root.GetFile( @"docs/one.txt" );
      DiskItemTests.Write( file, "memory" );

      Assert.True( root.GetFolder( "docs" ).Exists );
      Assert.Equal( "memory", DiskItemTests.Read( file ) );
      // The six bytes of "memory" come back as UTF-8, which also gives the size of 6 checked
      // below.
      Assert.Equal( Encoding.UTF8.GetBytes( "memory" ), ( ( MemoryFile )file ).ToArray() );
      Assert.Equal( 6, file.Size );

      file.Name = "two.txt";
      Assert.False( root.GetFile( @"docs/one.txt" ).Exists );
      Assert.Equal( "memory", DiskItemTests.Read( root.GetFile( @"docs/two.txt" ) ) );

      AbstractFolder docs = root.GetFolder( "docs" );
      docs.Name = "papers";
      Assert.False( root.GetFolder( "docs" ).Exists );
      Assert.Equal( "memory", DiskItemTests.Read( root.GetFile( @"papers/two.txt" ) ) );

      // CopyTo returns the new copy, which is cast to a folder so its files can be read.
      AbstractFolder copy = ( AbstractFolder )root.GetFolder( "papers" ).CopyTo( root.CreateFolder( "backup" ), false );
      Assert.Equal( "memory", DiskItemTests.Read( copy.GetFile( "two.txt" ) ) );
      // The copy already holds two.txt from the CopyTo above, so copying the files in again with
      // these arguments is refused.
      Assert.Throws<ItemAlreadyExistsException>( () => root.GetFolder( "papers" ).CopyFilesTo( copy, false, false ) );

      // The folder moved does not exist yet. The move creates it and leaves papers in place, as
      // the final listing shows.
      root.GetFolder( "papers" ).MoveFilesTo( root.GetFolder( "moved" ), true, false );
      Assert.False( root.GetFile( @"papers/two.txt" ).Exists );
      Assert.Equal( "memory", DiskItemTests.Read( root.GetFile( @"moved/two.txt" ) ) );

      root.GetFolder( "backup" ).Delete();
      // Sorting makes the check independent of listing order. Since backup is gone, papers and
      // moved are what remain.
      Assert.Equal( new[] { "moved", "papers" }, root.GetItems( false ).Select( item => item.Name ).OrderBy( name => name ) );
    }

    [Fact]
    public void RenamingAMemoryFolderOntoAnExistingOneIsRefused()
    {
      MemoryFolder root = new MemoryFolder();
      root.CreateFolder( "a" );
      AbstractFolder b = root.CreateFolder( "b" );

      Assert.Throws<ItemAlreadyExistsException>( () => b.Name = "a" );
      Assert.True( root.GetFolder( "b" ).Exists );

      // A folder that does not exist yet then points to the existing folder of that name.
      AbstractFolder pending = root.GetFolder( "c" );
      pending.Name = "a";
      Assert.True( pending.Exists );
      Assert.Equal( root.GetFolder( "a" ).FullName, pending.FullName );
    }

    [Fact]
    public void MemoryFileCannotBeReadWhileOpenForWriting()
    {
      MemoryFile file = new MemoryFile();
      file.Create();

      using( Stream write = file.OpenWrite( true ) )
      {
        write.WriteByte( 42 );
        Assert.Throws<FileSystemNotSupportedException>( () => file.OpenRead() );
      }

      // Disposing the write stream ends the lock and keeps the single byte written.
      Assert.Equal( new byte[] { 42 }, file.ToArray() );
    }

    [Fact]
    public void CopyFilesFromDiskToMemory()
    {
      string path = Path.Combine( Path.GetTempPath(), "fs-mem-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( Path.Combine( path, "sub" ) );
      try
      {
        File.WriteAllText( Path.Combine( path, "sub", "x.txt" ), "disk" );
        MemoryFolder root = new MemoryFolder();

        new DiskFolder( path ).CopyFilesTo( root, true, false );

        // File.WriteAllText writes UTF-8 without a byte order mark, so the stored bytes match
        // UTF8.GetBytes exactly.
        Assert.Equal( Encoding.UTF8.GetBytes( "disk" ), ( ( MemoryFile )root.GetFile( @"sub/x.txt" ) ).ToArray() );
      }
      finally
      {
        Directory.Delete( path, true );
      }
    }
  }
}
