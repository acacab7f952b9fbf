/*
 * Feeds single listing lines to each format's parser and checks the item it builds, summed up as
 * name, type, size and time to the minute. Lines of the wrong format come back as null. Lines that
 * only start or close an entry come back as an empty item. The VMS and AS400 parsers carry state
 * from one call to the next, so a single parser instance must see the lines in order.
 */
using System;
using Xceed.Ftp;
using Xunit;

namespace Tests.Ftp
{
  public class FtpListingParserTests
  {
    public FtpListingParserTests()
    {
      Tests.Support.Licensing.Grant();
    }

    private static FtpListingParser Parser( string format )
    {
      // Any other format name, including Mlsd, selects the machine listing parser.
      switch( format )
      {
        case "Unix": return new FtpUnixListingParser();
        case "Dos": return new FtpDosListingParser();
        case "Vms": return new FtpVmsListingParser();
        case "AS400": return new FtpAS400ListingParser();
        default: return new FtpMachineListingParser();
      }
    }

    private static string Describe( FtpItemInfo item )
    {
      // Times are cut to minutes, so a Unix line that shows only a year gives 00:00.
      return item.Name + "|" + item.Type + "|" + item.Size + "|" + item.DateTime.ToString( "yyyy-MM-dd HH:mm" );
    }

    /// <summary>
    /// The VMS size of 5 counts 512-byte blocks, giving 2560. Machine lines without a size give -1,
    /// and without modify they give 0001-01-01. The DOS time 06:00PM becomes 18:00.
    /// </summary>
    [Theory]
    [InlineData( "Unix", "-rw-r--r--   1 owner group      1234 Jan 15  2020 file name.txt", "file name.txt|File|1234|2020-01-15 00:00" )]
    [InlineData( "Unix", "drwxr-xr-x   2 owner group      4096 Mar  3  2019 folder", "folder|Folder|4096|2019-03-03 00:00" )]
    [InlineData( "Unix", "lrwxrwxrwx   1 owner group         7 Feb  1  2021 link -> target", "link|Link|7|2021-02-01 00:00" )]
    [InlineData( "Dos", "04-16-2005  06:00PM       <DIR>          Folder", "Folder|Folder|0|2005-04-16 18:00" )]
    [InlineData( "Dos", "16/04/05  18:05                 2247 File.txt", "File.txt|File|2247|2005-04-16 18:05" )]
    [InlineData( "Vms", "FILE.TXT;1               5  16-APR-2005 18:00:00 [GROUP,OWNER] (RWED,RWED,RE,)", "FILE.TXT|Unknown|2560|2005-04-16 18:00" )]
    [InlineData( "Mlsd", "type=file;size=1024;perm=r; name; with space.txt", "name; with space.txt|File|1024|0001-01-01 00:00" )]
    [InlineData( "Mlsd", "type=dir;unique=801g4804; sub", "sub|Folder|-1|0001-01-01 00:00" )]
    [InlineData( "Mlsd", "type=OS.unix=slink:/target;size=7; link", "link|Link|7|0001-01-01 00:00" )]
    public void ParseLine( string format, string line, string expected )
    {
      Assert.Equal( expected, Describe( Parser( format ).ParseLine( line ) ) );
    }

    [Theory]
    [InlineData( "Unix", "total 12" )]
    [InlineData( "Dos", "-rw-r--r--   1 owner group      1234 Jan 15  2020 x" )]
    [InlineData( "Vms", "Directory DISK$USER:[OWNER]" )]
    [InlineData( "AS400", "04-16-2005  06:00PM       <DIR>          Folder" )]
    [InlineData( "Mlsd", "no facts here" )]
    [InlineData( "Mlsd", "type=file;size=big; name" )]
    public void ForeignLinesAreNotParsed( string format, string line )
    {
      // Each line belongs to another format or lacks usable facts, such as the size that is not a
      // number, and yields null rather than an item.
      Assert.Null( Parser( format ).ParseLine( line ) );
    }

    [Fact]
    public void MachineListingTimesAreUtc()
    {
      // The fraction .789 becomes 789 milliseconds; the create fact has no fraction.
      FtpItemInfo item = new FtpMachineListingParser().ParseLine( "type=file;modify=20200115123456.789;create=19991231235959; a" );

      Assert.Equal( new DateTime( 2020, 1, 15, 12, 34, 56, 789, DateTimeKind.Utc ), item.LastWrite.ToUniversalTime() );
      Assert.Equal( new DateTime( 1999, 12, 31, 23, 59, 59, DateTimeKind.Utc ), item.Created.ToUniversalTime() );
      Assert.Equal( item.LastWrite, item.DateTime );
      // A cdir line describes the listed folder itself and yields an empty item, not null.
      Assert.True( new FtpMachineListingParser().ParseLine( "type=cdir;modify=20200115123456; /pub" ).IsEmpty );
    }

    [Fact]
    public void VmsEntryOnTwoLines()
    {
      FtpListingParser parser = new FtpVmsListingParser();

      // A name too long for one line stands alone; the parser holds it and returns an empty item
      // until the details arrive.
      Assert.True( parser.ParseLine( "A_VERY_LONG_FILE_NAME.TXT;12" ).IsEmpty );
      // The first number of 2/4 gives the size: 2 blocks of 512 bytes make 1024.
      Assert.Equal( "A_VERY_LONG_FILE_NAME.TXT|Unknown|1024|2007-12-01 09:30", Describe( parser.ParseLine( "      2/4  1-DEC-2007 09:30:15 [GROUP,OWNER] (RWED,RWED,RE,)" ) ) );
    }

    [Fact]
    public void AS400EntriesComeOutOneLineLate()
    {
      FtpListingParser parser = new FtpAS400ListingParser();

      // Each entry is held back until the next line arrives, so the first call returns an empty
      // item.
      Assert.True( parser.ParseLine( "QSYS           77824 02/23/00 15:09:55 *DIR       QSYS.LIB/" ).IsEmpty );
      Assert.Equal( "QSYS.LIB|Folder|77824|2000-02-23 15:09", Describe( parser.ParseLine( "OWNER           1234 05/06/07 10:11:12 *STMF      file.txt" ) ) );
      // null flushes the held entry, and a second null finds nothing left. 05/06/07 is read month
      // first, giving 2007-05-06.
      Assert.Equal( "file.txt|File|1234|2007-05-06 10:11", Describe( parser.ParseLine( null ) ) );
      Assert.Null( parser.ParseLine( null ) );
    }
  }
}
