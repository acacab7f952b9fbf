/*
 * Parses one line of a Unix-style "ls -l" directory listing into an FtpItemInfo, or returns null
 * when the line does not fit that layout. A single regular expression splits the line into type,
 * size, month, day, year-or-time and name. When only a time is shown, the year is inferred from
 * today's date. The name is trimmed, and a link's " -> target" suffix is removed.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Xceed.Ftp
{
  public class FtpUnixListingParser : FtpListingParser
  {
    /// <summary>
    /// The type character is followed by three permission triplets, then one to three
    /// whitespace-separated fields before the size. A fifth column is either a four-digit year or
    /// an hh:mm time, never both, and everything after it is taken as the name.
    /// </summary>
    private static Regex mg_regex = new Regex( @"^(?<type>[-dl])([-rA][-w][-xsStT]){3}\s+(.+\s+){1,3}(?<size>\d+)\s+(?<month>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\s+(?<day>\d{1,2})\s+((?<year>\d{4})|(?<time>\d{1,2}:\d{2}))\s+(?<name>.+)$", ( RegexOptions.Compiled | RegexOptions.IgnoreCase ) );

    /// <summary>
    /// Three-letter month codes packed back to back, so a month's offset divided by 3 gives its
    /// zero-based number.
    /// </summary>
    private const string Months = "JANFEBMARAPRMAYJUNJULAUGSEPOCTNOVDEC";

    public FtpUnixListingParser()
    {
    }

    /// <summary>
    /// Returns null for null input or a line the pattern rejects; otherwise returns a new item from
    /// CreateItem with date, name, size and type set.
    /// </summary>
    public override FtpItemInfo ParseLine( string line )
    {
      if( line == null )
        return null;

      Match match = mg_regex.Match( line );

      if( match.Success )
      {
        Group typeGroup = match.Groups[ "type" ];
        Group sizeGroup = match.Groups[ "size" ];
        Group monthGroup = match.Groups[ "month" ];
        Group dayGroup = match.Groups[ "day" ];
        Group yearGroup = match.Groups[ "year" ];
        Group timeGroup = match.Groups[ "time" ];
        Group nameGroup = match.Groups[ "name" ];

        if( typeGroup.Success
          && sizeGroup.Success
          && monthGroup.Success
          && dayGroup.Success
          && ( yearGroup.Success || timeGroup.Success )
          && nameGroup.Success )
        {
          FtpItemInfo item = this.CreateItem();

          int currentDay = DateTime.Now.Day;
          int currentMonth = DateTime.Now.Month;
          // The index is found in the upper-cased packed string, e.g. "Mar" -> "MAR" at offset 6
          // -> 6 / 3 + 1 = 3.
          int month = ( Months.IndexOf( monthGroup.Value.ToUpper( CultureInfo.InvariantCulture ) ) / 3 ) + 1;
          int day = int.Parse( dayGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture );
          int year = DateTime.Now.Year;

          // Stays DateTime.MinValue whenever the date parts cannot form a valid DateTime, so a bad
          // date never rejects the whole line.
          DateTime date = DateTime.MinValue;

          if( yearGroup.Success == true )
          {
            try
            {
              date = new DateTime( int.Parse( yearGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture ), month, day );
            }
            catch( Exception )
            {
              // The date is invalid.
              date = DateTime.MinValue;
            }
          }
          else
          {
            // Listings show a time instead of a year for recent files, so a month/day later than
            // today must belong to last year, e.g. on 10 March, "Dec 5 14:30" gives year - 1.
            if( ( currentMonth < month )
              || ( ( currentMonth == month ) && ( currentDay < day ) ) )
              year--;

            try
            {
              date = new DateTime( year, month, day );

              if( date > DateTime.Now.AddMonths( 1 ) )
                date = date.AddYears( -1 );

              // Only the time-of-day part of the parsed "hh:mm" is used and added to the midnight
              // date built above.
              DateTime time = DateTime.Parse( timeGroup.Value, CultureInfo.InvariantCulture );
              date = date.Add( time.TimeOfDay );
            }
            catch( Exception )
            {
              // The date is invalid.
              date = DateTime.MinValue;
            }
          }

          item.DateTime = date;
          item.Name = nameGroup.Value.TrimEnd( ' ' );
          // NumberStyles.None accepts digits only, which the pattern guarantees; a size too large
          // for a long throws OverflowException out of ParseLine, since this parse is not inside a
          // try.
          item.Size = long.Parse( sizeGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture );

          switch( typeGroup.Value )
          {
            case "d":
              item.Type = FtpItemType.Folder;
              break;
            case "-":
              item.Type = FtpItemType.File;
              break;
            case "l":
              item.Type = FtpItemType.Link;
              // For links the name column reads "name -> target", e.g. "lib -> usr/lib" keeps
              // "lib"; a link name without that separator is kept as is.
              int offset = item.Name.IndexOf( " -> " );

              if( offset != - 1 )
                item.Name = item.Name.Substring( 0, offset );
              break;
            default:
              item.Type = FtpItemType.Unknown;
              break;
          }

          return item;
        }
      }

      return null;
    }
  }
}
