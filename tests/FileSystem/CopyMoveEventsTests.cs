/*
 * Tests that DiskFolder copy and move calls raise the expected progress and exception events, and
 * that they respect filters and the replace flag. The constructor builds a fresh temporary source
 * tree for each test, and Dispose deletes it. Recorder hooks ItemProgression and ByteProgression
 * on its FileSystemEvents and keeps what they report. A test passes Recorder.Events to the copy or
 * move call, then checks what was kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xceed.FileSystem;
using Xunit;

namespace Tests.FileSystem
{
  public class CopyMoveEventsTests : IDisposable
  {
    /// <summary>
    /// Over 131072, so big.bin is reported as three counts: 65536, 131072, then 150000.
    /// </summary>
    private const int BigSize = 150000;

    private readonly string m_path;
    private readonly DiskFolder m_source;
    private readonly DiskFolder m_target;

    // source: big.bin (150000 bytes, copied in 64K chunks), small.txt (7), sub/inner.txt (3), sub/skip.log (4).
    public CopyMoveEventsTests()
    {
      Tests.Support.Licensing.Grant();
      m_path = Path.Combine( Path.GetTempPath(), "fs-copy-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( Path.Combine( m_path, "source", "sub" ) );
      byte[] big = new byte[ BigSize ];
      new Random( 1 ).NextBytes( big );
      File.WriteAllBytes( Path.Combine( m_path, "source", "big.bin" ), big );
      File.WriteAllText( Path.Combine( m_path, "source", "small.txt" ), "content" );
      File.WriteAllText( Path.Combine( m_path, "source", "sub", "inner.txt" ), "abc" );
      File.WriteAllText( Path.Combine( m_path, "source", "sub", "skip.log" ), "skip" );
      m_source = new DiskFolder( Path.Combine( m_path, "source" ) );
      m_target = new DiskFolder( Path.Combine( m_path, "target" ) );
    }

    public void Dispose()
    {
      Directory.Delete( m_path, true );
    }

    /// <summary>
    /// Items and BigFileBytes keep every report in order, while the three totals keep only the last
    /// value seen.
    /// </summary>
    private class Recorder
    {
      public readonly FileSystemEvents Events = new FileSystemEvents();
      public readonly List<string> Items = new List<string>();
      public readonly List<long> BigFileBytes = new List<long>();
      public long AllItemsTotal;
      public long AllBytesProcessed;
      public long AllBytesTotal;

      public Recorder()
      {
        this.Events.ItemProgression += ( sender, e ) =>
        {
          // Each entry is the source name, '>', then the target's full path. The copy test
          // compares these after sorting.
          this.Items.Add( e.CurrentItem.Name + ">" + e.TargetItem.FullName );
          this.AllItemsTotal = e.AllItems.Total;
        };
        this.Events.ByteProgression += ( sender, e ) =>
        {
          // Only big.bin's running count is kept, giving one value for each report on that file.
          if( e.CurrentItem.Name == "big.bin" )
            this.BigFileBytes.Add( e.CurrentFileBytes.Processed );
          this.AllBytesProcessed = e.AllFilesBytes.Processed;
          this.AllBytesTotal = e.AllFilesBytes.Total;
        };
      }
    }

    [Fact]
    public void CopyFilesToReportsItemsAndBytes()
    {
      Recorder recorder = new Recorder();

      // The first true makes the copy recurse, which is why sub/inner.txt is copied. The false is
      // the replace flag, and the NotFilter keeps skip.log out.
      m_source.CopyFilesTo( recorder.Events, null, m_target, true, false, new NotFilter( "*.log" ) );

      Assert.Equal( File.ReadAllBytes( Path.Combine( m_path, "source", "big.bin" ) ), File.ReadAllBytes( Path.Combine( m_path, "target", "big.bin" ) ) );
      Assert.Equal( "abc", File.ReadAllText( Path.Combine( m_path, "target", "sub", "inner.txt" ) ) );
      Assert.False( File.Exists( Path.Combine( m_path, "target", "sub", "skip.log" ) ) );

      string target = m_target.FullName;
      Assert.Equal( new[] { "big.bin>" + Path.Combine( target, "big.bin" ), "inner.txt>" + Path.Combine( target, "sub", "inner.txt" ), "small.txt>" + Path.Combine( target, "small.txt" ) },
        recorder.Items.OrderBy( item => item, StringComparer.Ordinal ) );
      // Only files that pass the filter are counted: big.bin, small.txt and inner.txt.
      Assert.Equal( 3, recorder.AllItemsTotal );

      // The big file is reported chunk by chunk, up to its size; all the bytes are reported.
      Assert.Equal( new long[] { 65536, 131072, BigSize }, recorder.BigFileBytes );
      // 150000 + 7 ("content") + 3 ("abc") = 150010. The 4 bytes of skip.log are not counted.
      Assert.Equal( BigSize + 7 + 3, recorder.AllBytesTotal );
      Assert.Equal( recorder.AllBytesTotal, recorder.AllBytesProcessed );
    }

    [Fact]
    public void MoveFilesToReportsItemsAndBytes()
    {
      Recorder recorder = new Recorder();

      // Only *.txt files move: small.txt and sub/inner.txt, 7 + 3 = 10 bytes. big.bin and skip.log
      // stay in source.
      m_source.MoveFilesTo( recorder.Events, null, m_target, true, false, "*.txt" );

      Assert.Equal( "abc", File.ReadAllText( Path.Combine( m_path, "target", "sub", "inner.txt" ) ) );
      Assert.Equal( "content", File.ReadAllText( Path.Combine( m_path, "target", "small.txt" ) ) );
      Assert.False( File.Exists( Path.Combine( m_path, "source", "small.txt" ) ) );
      Assert.False( File.Exists( Path.Combine( m_path, "source", "sub", "inner.txt" ) ) );
      Assert.True( File.Exists( Path.Combine( m_path, "source", "big.bin" ) ) );
      Assert.True( File.Exists( Path.Combine( m_path, "source", "sub", "skip.log" ) ) );

      Assert.Equal( 2, recorder.Items.Count );
      Assert.Equal( 10, recorder.AllBytesTotal );
      Assert.Equal( 10, recorder.AllBytesProcessed );
    }

    [Fact]
    public void MoveFilesToDoesNotEnterFoldersThatARecurseFilterRejects()
    {
      // With recursion on, the Recurse-scoped NotFilter rejects folders named sub*, so sub is
      // neither entered nor created in target.
      m_source.MoveFilesTo( m_target, true, false, new NotFilter( new NameFilter( "sub*", FilterScope.Recurse ) ) );

      Assert.True( File.Exists( Path.Combine( m_path, "target", "small.txt" ) ) );
      Assert.True( File.Exists( Path.Combine( m_path, "source", "sub", "inner.txt" ) ) );
      Assert.False( Directory.Exists( Path.Combine( m_path, "target", "sub" ) ) );
    }

    // The list folder that QuickFtp moves items through: every item of the list is moved.
    [Fact]
    public void ListOfItemsIsMovedWhole()
    {
      MultipleItemListFolder list = new MultipleItemListFolder( new List<FileSystemItem> { m_source.GetFile( "big.bin" ), m_source.GetFile( "small.txt" ), m_source.GetFile( "sub/inner.txt" ) }, false );

      // inner.txt ends up directly in the target root beside the others, not under sub, as the
      // root-only listing below shows.
      list.MoveFilesTo( m_target, true, true );

      Assert.Equal( new[] { "big.bin", "inner.txt", "small.txt" }, m_target.GetFiles( false ).Select( file => file.Name ).OrderBy( name => name ).ToArray() );
      // Only skip.log remains anywhere under source, so each listed file was moved, not copied.
      Assert.Equal( new[] { "skip.log" }, Directory.GetFiles( Path.Combine( m_path, "source" ), "*", SearchOption.AllDirectories ).Select( Path.GetFileName ).ToArray() );
    }

    [Fact]
    public void CopyOntoExistingItemWithoutReplaceIsRefused()
    {
      Directory.CreateDirectory( Path.Combine( m_path, "target" ) );
      File.WriteAllText( Path.Combine( m_path, "target", "small.txt" ), "older" );

      // With replace false, the existing target file makes the call throw. The exception names the
      // target item, not the source.
      ItemAlreadyExistsException ex = Assert.Throws<ItemAlreadyExistsException>( () => m_source.CopyFilesTo( m_target, false, false, "small.txt" ) );
      Assert.Equal( Path.Combine( m_target.FullName, "small.txt" ), ex.Item.FullName );
      // The single-file CopyTo refuses the same way.
      Assert.Throws<ItemAlreadyExistsException>( () => m_source.GetFile( "small.txt" ).CopyTo( m_target.GetFile( "small.txt" ), false ) );
      Assert.Equal( "older", File.ReadAllText( Path.Combine( m_path, "target", "small.txt" ) ) );

      // Replacing is allowed.
      m_source.CopyFilesTo( m_target, false, true, "small.txt" );
      Assert.Equal( "content", File.ReadAllText( Path.Combine( m_path, "target", "small.txt" ) ) );
    }

    [Fact]
    public void ItemExceptionHandlerCanSkipTheRefusedItem()
    {
      Directory.CreateDirectory( Path.Combine( m_path, "target" ) );
      File.WriteAllText( Path.Combine( m_path, "target", "small.txt" ), "older" );
      FileSystemEvents events = new FileSystemEvents();
      List<Exception> exceptions = new List<Exception>();
      // Setting Ignore skips only the item that failed, and the copy goes on with the rest.
      events.ItemException += ( sender, e ) =>
      {
        exceptions.Add( e.Exception );
        e.Action = ItemExceptionAction.Ignore;
      };

      // With no filter and no replace, small.txt is the only file already in target, so exactly
      // one exception is expected.
      m_source.CopyFilesTo( events, null, m_target, false, false );

      Assert.IsType<ItemAlreadyExistsException>( Assert.Single( exceptions ) );
      Assert.Equal( "older", File.ReadAllText( Path.Combine( m_path, "target", "small.txt" ) ) );
      // big.bin reaching the target shows that the copy went on after the skipped item.
      Assert.True( File.Exists( Path.Combine( m_path, "target", "big.bin" ) ) );
    }
  }
}
