/*
 * Checks which files each kind of filter selects, using GetFiles over a fixed tree that is built
 * fresh for each test. Cases pairs a filter, or a plain mask string, with the expected names,
 * space-separated and ordinal-sorted, and List turns the files a filter selects into that same
 * form. The other tests check NameFilter's wildcard rules one name at a time, folder filtering,
 * and how GetFiltersFromParams turns loose arguments into filters.
 */
using System;
using System.IO;
using System.Linq;
using Xceed.FileSystem;
using Xunit;

namespace Tests.FileSystem
{
  public class FilterTests : IDisposable
  {
    private readonly string m_path;
    private readonly DiskFolder m_root;

    // root: a.txt (10 bytes), B.TXT (100), c.log (1000, written in 2000), sub/d.txt (5, read-only),
    // sub/e.dat (50), skip/f.txt (0).
    public FilterTests()
    {
      Tests.Support.Licensing.Grant();
      m_path = Path.Combine( Path.GetTempPath(), "fs-filter-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( Path.Combine( m_path, "sub" ) );
      Directory.CreateDirectory( Path.Combine( m_path, "skip" ) );
      Make( "a.txt", 10 );
      Make( "B.TXT", 100 );
      Make( "c.log", 1000 );
      Make( "sub/d.txt", 5 );
      Make( "sub/e.dat", 50 );
      Make( "skip/f.txt", 0 );
      File.SetLastWriteTime( Path.Combine( m_path, "c.log" ), new DateTime( 2000, 1, 1 ) );
      File.SetAttributes( Path.Combine( m_path, "sub/d.txt" ), FileAttributes.ReadOnly );
      m_root = new DiskFolder( m_path );
    }

    public void Dispose()
    {
      // ReadOnly is cleared first so the recursive delete can remove d.txt.
      File.SetAttributes( Path.Combine( m_path, "sub/d.txt" ), FileAttributes.Normal );
      Directory.Delete( m_path, true );
    }

    private void Make( string name, int size )
    {
      File.WriteAllBytes( Path.Combine( m_path, name ), new byte[ size ] );
    }

    private string List( params object[] filters )
    {
      // This is a recursive listing. The ordinal sort puts upper case first, so B.TXT comes before
      // a.txt.
      return string.Join( " ", m_root.GetFiles( true, filters ).Select( file => file.Name ).OrderBy( name => name, StringComparer.Ordinal ) );
    }

    public static TheoryData<object, string> Cases()
    {
      // Masks ignore case unless they start with '>'. SizeFilter bounds are inclusive: 10 to 100
      // takes 10, 50 and 100. The And case drops f.txt (0 bytes). The Recurse-scoped NotFilter
      // drops everything under skip. None of these files is a reparse point, so a filter naming a
      // tag matches nothing.
      return new TheoryData<object, string>
      {
        { "*.txt", "B.TXT a.txt d.txt f.txt" },
        { ">*.txt", "a.txt d.txt f.txt" },
        { "*.log|*.dat", "c.log e.dat" },
        { "?.t*t", "B.TXT a.txt d.txt f.txt" },
        { "*.*", "B.TXT a.txt c.log d.txt e.dat f.txt" },
        { new SizeFilter( 10, 100 ), "B.TXT a.txt e.dat" },
        { new DateTimeFilter( new DateTime( 1999, 1, 1 ), new DateTime( 2001, 1, 1 ) ), "c.log" },
        { new AttributeFilter( FileAttributes.ReadOnly ), "d.txt" },
        { new AndFilter( "*.txt", new SizeFilter( 1, 10 ) ), "a.txt d.txt" },
        { new OrFilter( "*.log", new SizeFilter( 50, 50 ) ), "c.log e.dat" },
        { new NotFilter( "*.txt" ), "c.log e.dat" },
        { new NotFilter( new NameFilter( "skip", FilterScope.Recurse ) ), "B.TXT a.txt c.log d.txt e.dat" },
        { new ReparsePointTagsFilter(), "B.TXT a.txt c.log d.txt e.dat f.txt" },
        { new ReparsePointTagsFilter( ReparsePointTags.ReparseTagNameSurrogate ), "" },
      };
    }

    [Theory]
    [MemberData( nameof( Cases ) )]
    public void ListsFilesMatchingFilter( object filter, string expected )
    {
      Assert.Equal( expected, List( filter ) );
    }

    /// <summary>
    /// '*.*' matches a name with no dot, and '?' is exactly one character, so "ac" fails. '*' spans
    /// dots. A name with characters after the last part of the mask fails.
    /// </summary>
    [Theory]
    [InlineData( "readme", "*.*", true )]
    [InlineData( "a.b.c", "*.c", true )]
    [InlineData( "abc", "a?c", true )]
    [InlineData( "ac", "a?c", false )]
    [InlineData( "aXbYc", "a*b*c", true )]
    [InlineData( "aXbYcZ", "a*b*c", false )]
    [InlineData( "ABC.TXT", "abc.txt", true )]
    [InlineData( "ABC.TXT", ">abc.txt", false )]
    [InlineData( "x.doc", "*.txt|*.doc", true )]
    public void NameFilterWildcardRules( string name, string mask, bool expected )
    {
      // The item is taken from a MemoryFolder, so matching a name needs no file on disk.
      Assert.Equal( expected, new NameFilter( mask ).IsItemMatching( new MemoryFolder().GetFile( name ) ) );
    }

    [Fact]
    public void ListsFoldersMatchingFolderFilter()
    {
      // FilterScope.Folder applies the mask to folders, and both skip and sub start with s.
      AbstractFolder[] folders = m_root.GetFolders( true, new NameFilter( "s*", FilterScope.Folder ) );

      Assert.Equal( new[] { "skip", "sub" }, folders.Select( folder => folder.Name ).OrderBy( name => name ) );
    }

    [Fact]
    public void GetFiltersFromParamsConvertsEachKind()
    {
      Filter size = new SizeFilter( 0, 1 );
      // The blank string adds no filter. The attribute becomes an AttributeFilter, the given
      // Filter is kept as the same object, and the object array is flattened into a NameFilter.
      Filter[] filters = Filter.GetFiltersFromParams( "*.txt", "  ", FileAttributes.Hidden, new Filter[] { size }, new object[] { "*.log" } );

      Assert.Equal( new[] { typeof( NameFilter ), typeof( AttributeFilter ), typeof( SizeFilter ), typeof( NameFilter ) }, filters.Select( f => f.GetType() ) );
      Assert.Same( size, filters[ 2 ] );
      Assert.Equal( FileAttributes.Hidden, ( ( AttributeFilter )filters[ 1 ] ).Attributes );
      // An int is not a kind it accepts.
      Assert.Throws<ArgumentException>( () => Filter.GetFiltersFromParams( "*.txt", 12 ) );

      // The params filters of GetFiles go through the same conversion.
      Assert.Equal( "d.txt", List( "*.txt", FileAttributes.ReadOnly ) );
    }
  }
}
