/*
 * Turns one MLSD listing line into an FtpItemInfo. The text before the first space is split on ';'
 * into "name=value" facts that fill the item's type, size, modification time and creation time.
 * The rest of the line becomes the name, and unknown facts are ignored. A line without that shape
 * returns null, so that FtpListingParserList tries the next parser. The current and parent folder
 * entries return FtpItemInfo.Empty, so that nothing is added for them.
 */
using System;
using System.Globalization;

namespace Xceed.Ftp
{
  // Parses the lines of an MLSD listing (RFC 3659): "fact=value;fact=value; name".
  public class FtpMachineListingParser : FtpListingParser
  {
    #region Fact names

    internal const string Type = "Type";
    internal const string Size = "Size";
    internal const string Modify = "Modify";
    internal const string Create = "Create";

    #endregion

    public FtpMachineListingParser()
    {
    }

    #region Public methods

    public override FtpItemInfo ParseLine( string line )
    {
      // No item is held between lines, so the final null call at the end of a listing returns
      // nothing.
      if( line == null )
        return null;

      int nameStart = line.IndexOf( ' ' );

      // A line with no space, or whose first space is its last char and would leave an empty name,
      // is not treated as MLSD.
      if( ( nameStart == -1 ) || ( nameStart == line.Length - 1 ) )
        return null;

      // Example: "type=file;size=12; a b.txt" gives the facts "type=file" and "size=12".
      // RemoveEmptyEntries drops the empty piece after the trailing ';'.
      string[] facts = line.Substring( 0, nameStart ).Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
      FtpItemInfo item = this.CreateItem();

      foreach( string fact in facts )
      {
        int equal = fact.IndexOf( '=' );

        // A fact with no '=' or with an empty name rejects the whole line.
        if( equal <= 0 )
          return null;

        string name = fact.Substring( 0, equal );
        string value = fact.Substring( equal + 1 );

        if( string.Equals( name, FtpMachineListingParser.Type, StringComparison.OrdinalIgnoreCase ) )
        {
          // Values are compared case-insensitively, and an unknown type leaves whatever CreateItem
          // set.
          switch( value.ToLowerInvariant() )
          {
            case "file":
              item.Type = FtpItemType.File;
              break;

            case "dir":
              item.Type = FtpItemType.Folder;
              break;

            case "cdir":
            case "pdir":
              // The listed folder itself and its parent are not part of its contents.
              return FtpItemInfo.Empty;

            default:
              // Example: the value "OS.unix=slink" ends with "link" and "OS.unix=slink:/target"
              // contains "link:", so both become Link.
              if( value.StartsWith( "OS.", StringComparison.OrdinalIgnoreCase )
                && ( value.EndsWith( "link", StringComparison.OrdinalIgnoreCase ) || ( value.IndexOf( "link:", StringComparison.OrdinalIgnoreCase ) != -1 ) ) )
              {
                item.Type = FtpItemType.Link;
              }
              break;
          }
        }
        else if( string.Equals( name, FtpMachineListingParser.Size, StringComparison.OrdinalIgnoreCase ) )
        {
          long size;

          // NumberStyles.None accepts digits only, so a sign, a space or an empty value rejects
          // the line.
          if( !long.TryParse( value, NumberStyles.None, CultureInfo.InvariantCulture, out size ) )
            return null;

          item.Size = size;
        }
        else if( string.Equals( name, FtpMachineListingParser.Modify, StringComparison.OrdinalIgnoreCase ) )
        {
          // An unreadable time does not reject the line; it becomes DateTime.MinValue.
          item.LastWrite = FtpMachineListingParser.ParseTime( value );
        }
        else if( string.Equals( name, FtpMachineListingParser.Create, StringComparison.OrdinalIgnoreCase ) )
        {
          item.Created = FtpMachineListingParser.ParseTime( value );
        }
      }

      // Everything after the first space, including later spaces, is the name: "a b.txt" in the
      // example above.
      item.Name = line.Substring( nameStart + 1 );

      return item;
    }

    #endregion

    #region Internal methods

    // Looks for a fact in the facts that the FEAT reply lists for MLST ("type*;size*;modify;"):
    // found tells whether the server knows it, selected whether it is marked by '*' as one the
    // listings currently give.
    internal static void ExtractFactInfo( string supportedFacts, string factName, out bool found, out bool selected )
    {
      found = false;
      selected = false;

      if( ( supportedFacts == null ) || ( factName == null ) )
        return;

      foreach( string fact in supportedFacts.Split( new char[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries ) )
      {
        // Example: in "type*;size*;modify;", "size" gives found and selected, "modify" gives found
        // only, and "perm" gives neither.
        bool marked = fact.EndsWith( "*" );
        string name = marked ? fact.Substring( 0, fact.Length - 1 ) : fact;

        if( string.Equals( name, factName, StringComparison.OrdinalIgnoreCase ) )
        {
          found = true;
          selected = marked;
          return;
        }
      }
    }

    #endregion

    #region Private methods

    // The time values are "YYYYMMDDHHMMSS[.sss]" in UTC; they are given in local time.
    private static DateTime ParseTime( string value )
    {
      int dot = value.IndexOf( '.' );
      // The fraction is parsed separately. Example: ".5" becomes 0.5 and adds 500 milliseconds,
      // while ".1234" adds 123 because the floor drops sub-millisecond digits.
      string seconds = ( dot == -1 ) ? value : value.Substring( 0, dot );
      DateTime time;

      // AssumeUniversal with AdjustToUniversal yields a Utc-kind DateTime, which is what lets
      // ToLocalTime below convert it.
      if( !DateTime.TryParseExact( seconds, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time ) )
      {
        // A value of the wrong length or with an invalid time becomes DateTime.MinValue instead of
        // failing the line, and skips the local-time conversion.
        return DateTime.MinValue;
      }

      if( dot != -1 )
      {
        double fraction;

        if( double.TryParse( "0" + value.Substring( dot ), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out fraction ) )
          time = time.AddMilliseconds( Math.Floor( fraction * 1000 ) );
      }

      return time.ToLocalTime();
    }

    #endregion
  }
}
