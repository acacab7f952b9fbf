using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Xceed.Ftp
{
  /// <summary>
  /// This parser attempts to convert a line of text that is taken from an AS/400
  /// FTP server LIST response into a <see cref="FtpItemInfo"/> structure.
  /// </summary>
  public class FtpAS400ListingParser : FtpListingParser
  {
    /// <summary>
    /// The size, date and time block is optional as a whole. Lines without it are continuation
    /// lines that carry only the *type and the name.
    /// </summary>
    private const System.String expression = @"^(\S+)?\s+((?<size>\d+)\s+(?<month>\d{1,2})/(?<day>\d{1,2})/(?<year>\d{2}|\d{4})\s+(?<time>\d{1,2}:\d{2}(:\d{2})?)\s+)?\*(?<type>[A-Za-z0-9]+)\s+(?<name>.+)$";
    private static Regex mg_regex = new Regex( expression, RegexOptions.Compiled | RegexOptions.IgnoreCase );

    /// <summary>
    /// One entry is held back because the next line may extend its name.
    /// </summary>
    private FtpItemInfo m_lastEntry = null;

    /// <summary>
    /// Parses and converts a line of text that is taken from an AS/400 FTP
    /// directory-listing.
    /// </summary>
    /// <param name="line">The line of text to parse into an <see cref="FtpItemInfo"/>
    /// structure.</param>
    /// <returns>The <see cref="FtpItemInfo"/> structure if successful.</returns>
    public override FtpItemInfo ParseLine( System.String line )
    {
      FtpItemInfo result;

      // A null line flushes the held entry, returning it or null and clearing the state. Callers
      // must pass null after the last line to get the final entry.
      if ( line == null )
      {
        result = this.m_lastEntry;
        this.m_lastEntry = null;
        return result;
      }

      Match match = mg_regex.Match( line );
      if ( match.Success )
      {
        Group sizeGroup = match.Groups[ "size" ];
        Group monthGroup = match.Groups[ "month" ];
        Group dayGroup = match.Groups[ "day" ];
        Group yearGroup = match.Groups[ "year" ];
        Group timeGroup = match.Groups[ "time" ];
        Group typeGroup = match.Groups[ "type" ];
        Group nameGroup = match.Groups[ "name" ];
        System.String typeValue;
        System.String fileName;

        if ( typeGroup.Success && nameGroup.Success )
        {
          FtpItemInfo item = null;

          if ( sizeGroup.Success && monthGroup.Success && dayGroup.Success &&
              yearGroup.Success && timeGroup.Success )
          {
            item = this.CreateItem();

            item.Size = long.Parse( sizeGroup.Value, NumberStyles.None,
              NumberFormatInfo.InvariantInfo );

            int month = int.Parse( monthGroup.Value, NumberStyles.None,
              NumberFormatInfo.InvariantInfo );

            int day = int.Parse( dayGroup.Value, NumberStyles.None,
              NumberFormatInfo.InvariantInfo );

            int year = int.Parse( yearGroup.Value, NumberStyles.None,
              NumberFormatInfo.InvariantInfo );

            // A first field above 12 is read as the day. For example, 25/03 becomes March 25.
            if ( month > 12 )
            {
              int temp = day;
              day = month;
              month = temp;
            }

            // Year
            if ( year < 70 )
                year += 2000;
            else if (year < 100)
                year += 1900;

            // Two-digit years below 70 map to 20xx and the rest to 19xx, so 05 gives 2005 and 98
            // gives 1998. An impossible date throws here.
            DateTime dateTime = new DateTime( year, month, day );

            if ( timeGroup.Success )
            {
              DateTime time = DateTime.Parse( timeGroup.Value,
                DateTimeFormatInfo.InvariantInfo );

              dateTime = dateTime.Add( time.TimeOfDay );
            }

            item.DateTime = dateTime;

            fileName = nameGroup.Value.TrimEnd( new Char[] { ' ' } );
            // A trailing slash marks a folder and is stripped from the name.
            if ( fileName.EndsWith( @"/" ) )
            {
              item.Type = FtpItemType.Folder;
              fileName = fileName.Substring( 0, fileName.Length - 1 );
            }
            item.Name = fileName;

            if ( item.Type == FtpItemType.Unknown )
            {
              //
              // The item is not a folder. Determine if it is a file, FLR or *STMF.
              // A "FLR" type is actually a folder.
              // A "DIR" type is actually a folder.
              // A "DDIR" type is actually a folder.
              //
              typeValue = typeGroup.Value.ToUpper( CultureInfo.InvariantCulture );
              if ( typeValue == @"DIR" || typeValue == @"DDIR" || typeValue == @"FLR" )
              {
                item.Type = FtpItemType.Folder;
              }
              else
              {
                item.Type = FtpItemType.File;
              }
            }

            // A full line returns the previously held entry, or FtpItemInfo.Empty when there was
            // none, and holds the new one. Each entry therefore arrives one call late.
            try
            {
              // Return the previously read entry, if any.
              result = ( this.m_lastEntry == null ) ? FtpItemInfo.Empty : this.m_lastEntry;
            }
            finally
            {
              // Set the LastEntry property to the newly parsed entry.
              this.m_lastEntry = item;
            }
          }
          else
          {
            //
            // It is a continuation of a file or folder name (they have
            // longer names spanning several lines).
            //
            if ( this.m_lastEntry == null )
            {
              // A continuation with nothing held is returned at once as a standalone item with
              // default size and date.
              item = this.CreateItem();

              fileName = nameGroup.Value.TrimEnd( new Char[] { ' ' } );

              if ( fileName.EndsWith( @"/" ) )
              {
                item.Type = FtpItemType.Folder;
                fileName = fileName.Substring( 0, fileName.Length - 1 );
              }
              item.Name = fileName;

              if ( item.Type == FtpItemType.Unknown )
              {
                //
                // The item is not a folder. Determine if it is a file, FLR or *STMF.
                // A "FLR" type is actually a folder.
                // A "DIR" type is actually a folder.
                // A "DDIR" type is actually a folder.
                //
                typeValue = typeGroup.Value.ToUpper( CultureInfo.InvariantCulture );
                if ( typeValue == @"DIR" || typeValue == @"DDIR" || typeValue == @"FLR" )
                {
                  item.Type = FtpItemType.Folder;
                }
                else
                {
                  item.Type = FtpItemType.File;
                }
              }

              return item;
            }

            try
            {
              // The held name is replaced only when the continuation starts with it. Either way,
              // the held entry is returned and released.
              if ( nameGroup.Value.StartsWith( this.m_lastEntry.Name ) )
              {
                fileName = nameGroup.Value.TrimEnd( new Char[] { ' ' } );
      
                if ( fileName.EndsWith( @"/" ) )
                {
                  this.m_lastEntry.Type = FtpItemType.Folder;
                  fileName = fileName.Substring( 0, fileName.Length - 1 );
                }
                this.m_lastEntry.Name = fileName;
              }

              result = this.m_lastEntry;
            }
            finally
            {
              this.m_lastEntry = null;
            }
          }

          return result;
        }
      }

      return null;
    }
  }
}
