/*
 * Parses directory listing lines in the VMS layout, where the name (with ";version" suffix) and
 * its size/date details may arrive on one line or on two consecutive lines. A line holding only
 * the name is parked in m_incompleteEntry, and FtpItemInfo.Empty is returned so the caller knows
 * the line was used. The next line holding only details completes that parked item. Sizes are
 * reported in 512-byte blocks and converted to bytes.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Xceed.Ftp
{
  public class FtpVmsListingParser : FtpListingParser
  {
    /// <summary>
    /// Everything after the optional "name;version" part is optional too, so a details-only line, a
    /// name-only line and even an empty line all match. Sizes may read "used/allocated", dates
    /// "dd-MMM-yy" or "dd/MMM/yyyy", times may carry seconds and hundredths, and an owner "[...]"
    /// and protection "(...)" may follow.
    /// </summary>
    private static Regex mg_regex = new Regex( @"^((?<name>\S+);\d+)?\s*((?<size>\d+)(/\d+)?\s+(?<day>\d{1,2})[-/](?<month>JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[-/](?<year>\d{2}|\d{4})\s+(?<time>\d{1,2}:\d{2}(:\d{2}(\.\d{2})?)?)(\s+\[\S+\]\s+\(\S*\))?\s*)?$", ( RegexOptions.Compiled | RegexOptions.IgnoreCase ) );

    private const string Months = "JANFEBMARAPRMAYJUNJULAUGSEPOCTNOVDEC";
    /// <summary>
    /// Item whose name line was seen but whose details have not arrived yet; cleared on each
    /// matching line and set again only when details are still missing.
    /// </summary>
    private FtpItemInfo m_incompleteEntry;

    public FtpVmsListingParser()
    {
    }

    public override FtpItemInfo ParseLine( string line )
    {
      if( line == null )
        return null;

      Match match = mg_regex.Match( line );

      if( match.Success )
      {
        Group nameGroup = match.Groups[ "name" ];
        Group sizeGroup = match.Groups[ "size" ];
        Group dayGroup = match.Groups[ "day" ];
        Group monthGroup = match.Groups[ "month" ];
        Group yearGroup = match.Groups[ "year" ];
        Group timeGroup = match.Groups[ "time" ];

        FtpItemInfo item = null;

        // With no name on the line it can only be a continuation; if nothing is pending, item
        // stays null and the method returns null.
        if( nameGroup.Success == false )
        {
          item = m_incompleteEntry;
        }
        else
        {
          item = this.CreateItem();
          item.Name = nameGroup.Value.TrimEnd( ' ' );
        }

        m_incompleteEntry = null;

        if( item != null )
        {
          if( sizeGroup.Success && dayGroup.Success && monthGroup.Success && yearGroup.Success && timeGroup.Success )
          {
            // The first size number is a count of 512-byte blocks, e.g. "12/15" gives 12 * 512 =
            // 6144 bytes.
            long size = long.Parse( sizeGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture ) * 512;
            int month = ( Months.IndexOf( monthGroup.Value.ToUpper( CultureInfo.InvariantCulture ) ) / 3 ) + 1;
            int day = int.Parse( dayGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture );
            int year = int.Parse( yearGroup.Value, NumberStyles.None, CultureInfo.InvariantCulture );

            // Two-digit years pivot at 70: "05" becomes 2005 and "98" becomes 1998; four-digit
            // years pass through unchanged.
            if( year < 70 )
              year += 2000;
            else if( year < 100 )
              year += 1900;

            // Unlike the Unix parser, no try surrounds this, so an impossible day or time on the
            // line throws out of ParseLine.
            DateTime date = new DateTime( year, month, day );

            if( timeGroup.Success )
            {
              DateTime time = DateTime.Parse( timeGroup.Value, CultureInfo.InvariantCulture );
              date = date.Add( time.TimeOfDay );
            }

            item.Size = size;
            item.DateTime = date;

            return item;
          }

          // First part of the line is available, it can be processed later.
          m_incompleteEntry = item;
          return FtpItemInfo.Empty;
        }
      }

      return null;
    }
  }
}
