/*
 * Exercises a folder kept in isolated storage from start to finish. Writing a file below a missing
 * subfolder creates that subfolder, a rename keeps the content, the files copy into a memory
 * folder, and deleting the subfolder removes everything under it. xUnit builds a new instance for
 * each test, so each test gets its own randomly named root, and Dispose removes that root.
 */
using System;
using System.IO;
using System.Linq;
using Xceed.FileSystem;
using Xunit;

namespace Tests.FileSystem
{
  public class IsolatedItemTests : IDisposable
  {
    private readonly IsolatedFolder m_folder;

    public IsolatedItemTests()
    {
      Tests.Support.Licensing.Grant();
      // The N format gives 32 hex digits without hyphens, so the root names of different tests do
      // not clash.
      m_folder = new IsolatedFolder( "fs-iso-" + Guid.NewGuid().ToString( "N" ) );
    }

    public void Dispose()
    {
      if( m_folder.Exists )
        m_folder.Delete();
    }

    [Fact]
    public void IsolatedFileAndFolderLifeCycle()
    {
      m_folder.Create();
      AbstractFile file = m_folder.GetFile( @"sub/one.txt" );
      DiskItemTests.Write( file, "isolated" );

      Assert.True( m_folder.GetFolder( "sub" ).Exists );
      Assert.Equal( "isolated", DiskItemTests.Read( file ) );
      // GetFiles( true ) reaches into sub, so the single file there is listed by its bare name.
      Assert.Equal( new[] { "one.txt" }, m_folder.GetFiles( true ).Select( item => item.Name ) );

      file.Name = "two.txt";
      // 8 is the length of the text "isolated", and the size is unchanged by the rename.
      Assert.Equal( 8, file.Size );
      Assert.False( m_folder.GetFile( @"sub/one.txt" ).Exists );
      Assert.Equal( "isolated", DiskItemTests.Read( m_folder.GetFile( @"sub/two.txt" ) ) );

      MemoryFolder memory = new MemoryFolder();
      m_folder.CopyFilesTo( memory, true, false );
      Assert.Equal( "isolated", DiskItemTests.Read( memory.GetFile( @"sub/two.txt" ) ) );
      // The isolated folder already holds sub/two.txt, so copying the same files back with the
      // same arguments is refused.
      Assert.Throws<ItemAlreadyExistsException>( () => memory.CopyFilesTo( m_folder, true, false ) );

      m_folder.GetFolder( "sub" ).Delete();
      // The only file lived in sub, so deleting sub leaves the root empty even when listing
      // recursively.
      Assert.Empty( m_folder.GetItems( true ) );
    }

    [Fact]
    public void FoldersBelowAMissingFolderAreCreatedWithTheirFile()
    {
      m_folder.Create();
      Assert.False( m_folder.GetFolder( "sub/deep" ).Exists );

      DiskItemTests.Write( m_folder.GetFile( "sub/deep/two.bin" ), "deep" );

      Assert.True( m_folder.GetFolder( "sub/deep" ).Exists );
      Assert.Equal( "deep", DiskItemTests.Read( m_folder.GetFile( "sub/deep/two.bin" ) ) );
    }
  }
}
