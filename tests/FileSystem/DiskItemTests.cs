/*
 * Exercises single DiskFile and DiskFolder items on the real disk: create, write, append, rename,
 * copy, move, refresh and delete. It also covers the exceptions for read-only, existing, missing,
 * root and badly named items, and the PathException and ItemException handlers. Each test gets its
 * own temporary root folder, which Dispose removes with its content. Write and Read are shared
 * UTF-8 helpers that go through CreateWrite and OpenRead, so they test those calls too.
 */
using System;
using System.IO;
using System.Text;
using Xceed.FileSystem;
using Xunit;

namespace Tests.FileSystem
{
  public class DiskItemTests : IDisposable
  {
    private readonly string m_path;
    private readonly DiskFolder m_root;

    public DiskItemTests()
    {
      Tests.Support.Licensing.Grant();
      m_path = Path.Combine( Path.GetTempPath(), "fs-disk-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( m_path );
      m_root = new DiskFolder( m_path );
    }

    public void Dispose()
    {
      Directory.Delete( m_path, true );
    }

    internal static void Write( AbstractFile file, string text )
    {
      // The using block closes the stream before returning, so callers can check or read the file
      // right after.
      using( Stream stream = file.CreateWrite() )
      {
        byte[] bytes = Encoding.UTF8.GetBytes( text );
        stream.Write( bytes, 0, bytes.Length );
      }
    }

    internal static string Read( AbstractFile file )
    {
      using( StreamReader reader = new StreamReader( file.OpenRead(), Encoding.UTF8 ) )
        return reader.ReadToEnd();
    }

    [Fact]
    public void FileAndFolderLifeCycle()
    {
      // Create a file in folders that do not exist yet, write and read it.
      AbstractFile file = m_root.GetFile( @"a/b/one.txt" );
      Assert.False( file.Exists );
      Write( file, "hello" );
      Assert.True( File.Exists( Path.Combine( m_path, "a", "b", "one.txt" ) ) );
      Assert.Equal( "hello", Read( file ) );
      // "hello" is five one-byte UTF-8 characters.
      Assert.Equal( 5, file.Size );

      // Append with OpenWrite( false ).
      using( Stream stream = file.OpenWrite( false ) )
        stream.Write( new byte[] { ( byte )'!' }, 0, 1 );
      // The append kept the 5 existing bytes and added one, giving 6.
      Assert.Equal( "hello!", Read( file ) );

      // Rename.
      file.Name = "two.txt";
      Assert.Equal( Path.Combine( m_path, "a", "b", "two.txt" ), file.FullName );
      Assert.True( File.Exists( file.FullName ) );
      Assert.False( File.Exists( Path.Combine( m_path, "a", "b", "one.txt" ) ) );

      // Copy to another folder, keeping the last write time.
      AbstractFolder target = m_root.CreateFolder( "target" );
      AbstractFile copy = ( AbstractFile )file.CopyTo( target, false );
      Assert.Equal( "hello!", Read( copy ) );
      Assert.Equal( file.LastWriteDateTime, copy.LastWriteDateTime );

      // Move a file.
      AbstractFile moved = ( AbstractFile )copy.MoveTo( m_root, false );
      // The old item object reports no file any more, while the returned item points at the new
      // place.
      Assert.False( copy.Exists );
      Assert.Equal( "hello!", Read( moved ) );

      // Rename, copy and move a folder with its content.
      AbstractFolder folder = m_root.GetFolder( "a" );
      // Renaming the parent folder carries two.txt with it, so the file is now under c/b.
      folder.Name = "c";
      Assert.True( Directory.Exists( Path.Combine( m_path, "c", "b" ) ) );
      AbstractFolder folderCopy = ( AbstractFolder )folder.CopyTo( target, false );
      Assert.Equal( "hello!", Read( folderCopy.GetFile( @"b/two.txt" ) ) );
      AbstractFolder folderMoved = ( AbstractFolder )folder.MoveTo( m_root.GetFolder( "moved" ), false );
      Assert.False( folder.Exists );
      Assert.Equal( "hello!", Read( folderMoved.GetFile( @"b/two.txt" ) ) );

      // Refresh reads again what changed on disk.
      File.WriteAllText( moved.FullName, "longer text" );
      moved.Refresh();
      // The outside write of 11 characters shows in Size only after Refresh.
      Assert.Equal( 11, moved.Size );

      // Delete a file, then a folder with its content.
      moved.Delete();
      Assert.False( File.Exists( moved.FullName ) );
      // Deleting target also removes the folder copy inside it.
      target.Delete();
      Assert.False( Directory.Exists( Path.Combine( m_path, "target" ) ) );
    }
  
    [Fact]
    public void ReadOnlyAndMissingItemsAreRefused()
    {
      AbstractFile file = m_root.CreateFile( "locked.txt", false );
      file.Attributes = FileAttributes.ReadOnly;
      // The finally clears ReadOnly even if an assertion fails, since a read-only file can block
      // the recursive delete in Dispose.
      try
      {
        Assert.Throws<ItemIsReadOnlyException>( () => file.Delete() );
        Assert.Throws<ItemIsReadOnlyException>( () => file.OpenWrite( true ) );
        Assert.Throws<ItemAlreadyExistsException>( () => m_root.CreateFile( "locked.txt", false ) );
      }
      finally
      {
        file.Attributes = FileAttributes.Normal;
      }

      Assert.Throws<ItemDoesNotExistException>( () => m_root.GetFile( "missing.txt" ).OpenRead() );
      Assert.Throws<ItemDoesNotExistException>( () => m_root.GetFolder( "missing" ).GetFiles( false ) );
      // RootFolder is the root of m_root's path, and deleting it is refused.
      Assert.Throws<ItemIsRootFolderException>( () => m_root.RootFolder.Delete() );

      // A NUL character in a name is reported as an ArgumentException that wraps
      // InvalidCharacterInPathException.
      ArgumentException ex = Assert.Throws<ArgumentException>( () => m_root.GetFile( "bad\0name" ) );
      Assert.IsType<InvalidCharacterInPathException>( ex.InnerException );
    }

    [Fact]
    public void PathExceptionHandlerCorrectsTheNameAndRetries()
    {
      FileSystemEvents events = new FileSystemEvents();
      // With this handler attached, the constructor below builds the item under a corrected name
      // instead of throwing: the NUL becomes '_'.
      events.PathException += DiskFile.DefaultDiskItemPathExceptionHandler;

      DiskFile file = new DiskFile( events, null, m_path + "/bad\0name.txt" );

      Assert.Equal( Path.Combine( m_path, "bad_name.txt" ), file.FullName );
    }

    [Fact]
    public void ItemExceptionHandlerCanRetry()
    {
      // source.txt is created empty, which is why the target ends up empty after the retried copy.
      AbstractFile source = m_root.CreateFile( "source.txt", false );
      Write( m_root.GetFile( @"target/source.txt" ), "old" );
      AbstractFile target = m_root.GetFile( @"target/source.txt" );
      // A read-only target makes the first copy attempt fail with ItemIsReadOnlyException.
      target.Attributes = FileAttributes.ReadOnly;
      FileSystemEvents events = new FileSystemEvents();
      int calls = 0;
      events.ItemException += ( sender, e ) =>
      {
        calls++;
        Assert.IsType<ItemIsReadOnlyException>( e.Exception );
        ( ( FileSystemItem )e.TargetItem ).Attributes = FileAttributes.Normal;
        // The handler clears ReadOnly on the target and asks for Retry. A single call shows that
        // the second attempt succeeded.
        e.Action = ItemExceptionAction.Retry;
      };

      m_root.CopyFilesTo( events, null, m_root.GetFolder( "target" ), false, true, "source.txt" );

      Assert.Equal( 1, calls );
      Assert.Equal( "", File.ReadAllText( target.FullName ) );
    }

    [Fact]
    public void StreamFileCopiesIntoTheCallersStream()
    {
      AbstractFile file = m_root.GetFile( "data.txt" );
      Write( file, "stream" );

      using( MemoryStream stream = new MemoryStream() )
      {
        file.CopyTo( new StreamFile( stream, "out" ), true );

        Assert.Equal( "stream", Encoding.UTF8.GetString( stream.ToArray() ) );
        // CanWrite still being true shows the copy did not close the caller's stream.
        Assert.True( stream.CanWrite );
      }
    }
  }
}
