using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Xceed.Ftp
{
  /// <summary>
  /// Parses directory entries in the format of the Microsoft FTP TCP/IP Services for Windows.
  /// Typical listing:
  ///     04-16-2005  06:00PM       &lt;DIR&gt;          Folder
  ///     04-16-2005  06:00PM                 2247 File.txt
  /// </summary>
  ///
  /// <remarks>
  /// <para>Regular Expression:</para>
  /// <para><c>^(?&lt;date1&gt;\d{1,2})[-/](?&lt;date2&gt;\d{1,2})[-/](?&lt;year&gt;\d{2}|\d{4})\s+(?&lt;time&gt;\d{1,2}[-:hH]\d{2}([aApP][mM])?)\s+((?&lt;dir&gt;\&lt;(dir|DIR)\&gt;)|(?&lt;size&gt;\d+))\s+(?&lt;name&gt;.+)$</c></para>
  /// </remarks>
  public class FtpDosListingParser : FtpListingParser
  {
    /// <summary>
    /// Dates use - or / as separators. Times use -, :, h or H, with optional AM/PM. &lt;DIR&gt;
    /// marks a folder; otherwise the field is a numeric size.
    /// </summary>
    private const System.String expression = @"^(?<date1>\d{1,2})[-/](?<date2>\d{1,2})[-/](?<year>\d{2}|\d{4})\s+(?<time>\d{1,2}[-:hH]\d{2}([aApP][mM])?)\s+((?<dir>\<(dir|DIR)\>)|(?<size>\d+))\s+(?<name>.+)$";
    private static Regex mg_regex = new Regex( expression, RegexOptions.Compiled | RegexOptions.IgnoreCase );

    /// <summary>
    /// Parses and converts a line of text that is taken from an FTP directory-listing.
    /// </summary>
    /// <param name="line">The line of text to parse into an <see cref="FtpItemInfo"/>
    /// structure.</param>
    /// <returns>The <see cref="FtpItemInfo"/> structure if successful.</returns>
    public override FtpItemInfo ParseLine( System.String line )
    {
      // No line is held back here, so the null flush simply returns null.
      if ( line == null )
      {
        return null;
      }

      Match match = mg_regex.Match( line );
      if ( match.Success )
      {
        Group date1Group = match.Groups[ "date1" ];
        Group date2Group = match.Groups[ "date2" ];
        Group yearGroup = match.Groups[ "year" ];
        Group timeGroup = match.Groups[ "time" ];
        Group dirGroup = match.Groups[ "dir" ];
        Group sizeGroup = match.Groups[ "size" ];
        Group nameGroup = match.Groups[ "name" ];

        if ( date1Group.Success && date2Group.Success && timeGroup.Success && ( dirGroup.Success || sizeGroup.Success ) && nameGroup.Success )
        {
          FtpItemInfo item = this.CreateItem();

          int date1 = int.Parse( date1Group.Value, NumberStyles.None, NumberFormatInfo.InvariantInfo );
          int date2 = int.Parse( date2Group.Value, NumberStyles.None, NumberFormatInfo.InvariantInfo );

          int year = int.Parse( yearGroup.Value, NumberStyles.None, NumberFormatInfo.InvariantInfo );
          // Year
          if ( year < 80 )
            year += 2000;
          else if ( year < 100 )
            year += 1900;

          DateTime dateTime;
          // Two-digit years below 80 map to 20xx and the rest to 19xx. The month comes first
          // unless the first field exceeds 12, so 16-04-2005 gives April 16.
          if ( date1 > 12 )
            dateTime = new DateTime( year, date2, date1 );
          else
            dateTime = new DateTime( year, date1, date2 );

          // Only the time of day is used, added onto the parsed date.
          DateTime time = DateTime.Parse( timeGroup.Value, DateTimeFormatInfo.InvariantInfo );
          item.DateTime = dateTime.Add( time.TimeOfDay );

          if ( dirGroup.Success )
          {
            item.Type = FtpItemType.Folder;
            item.Size = 0;
          }
          else
          {
            item.Type = FtpItemType.File;
            item.Size = long.Parse( sizeGroup.Value, NumberStyles.None, NumberFormatInfo.InvariantInfo );
          }

          item.Name = nameGroup.Value.TrimEnd( new Char[] { ' ' } );

          return item;
        }
      }

      return null;
    }
  }
}
