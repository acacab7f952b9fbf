using System;
using Xceed.Utils.Collections;

namespace Xceed.Ftp
{
  // The parsers tried, in order, on each line of a folder listing.
  public class FtpListingParserList : ListBase
  {
    #region Constructors

    internal FtpListingParserList()
    {
    }

    #endregion

    #region Public methods

    public int Add( FtpListingParser value )
    {
      return this.ListAdd( value );
    }

    public void Clear()
    {
      this.ListClear();
    }

    #endregion

    #region Public events

    public event ParsingListingLineEventHandler ParsingListingLine;

    #endregion

    #region Internal methods

    // Each line goes to the first parser that recognizes it. A parser returns null for a line it
    // does not recognize, FtpItemInfo.Empty for a line that gives no item (or not yet: multiline
    // entries), and is handed a null line at the end so that it returns the item it still holds.
    internal FtpItemInfoList ParseListing( StringList lines )
    {
      if( lines == null )
        throw new ArgumentNullException( "lines" );

      FtpItemInfoList items = new FtpItemInfoList();
      string lastLine = string.Empty;

      foreach( string line in lines )
      {
        FtpItemInfo item = null;

        foreach( FtpListingParser parser in this )
        {
          item = parser.ParseLine( line );

          if( item != null )
            break;
        }

        if( item == null )
          this.AddItem( items, new FtpItemInfo(), line, false );
        else if( !item.IsEmpty )
          this.AddItem( items, item, line, true );

        lastLine = line;
      }

      foreach( FtpListingParser parser in this )
      {
        FtpItemInfo item = parser.ParseLine( null );

        if( ( item != null ) && ( !item.IsEmpty ) )
          this.AddItem( items, item, lastLine, true );
      }

      items.Freeze();
      return items;
    }

    #endregion

    #region Protected methods

    protected override void OnValidate( object value )
    {
      base.OnValidate( value );

      if( !( value is FtpListingParser ) )
        throw new ArgumentException( "Only FtpListingParser types can be added to an FtpListingParserList.", "value" );
    }

    #endregion

    #region Private methods

    // The handlers of ParsingListingLine may reject a parsed line or accept one that no parser
    // recognized, filling its item themselves.
    private void AddItem( FtpItemInfoList items, FtpItemInfo item, string line, bool valid )
    {
      ParsingListingLineEventHandler handler = this.ParsingListingLine;

      if( handler != null )
      {
        ParsingListingLineEventArgs e = new ParsingListingLineEventArgs( item, line, valid );

        handler( this, e );
        valid = e.Valid;
      }

      if( valid )
        items.Add( item );
    }

    #endregion
  }
}
