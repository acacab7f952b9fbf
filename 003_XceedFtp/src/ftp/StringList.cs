/*
 * Holds strings only, on top of ListBase: OnValidate rejects any other value, and the indexer
 * offers no setter. Code in this assembly adds items, either split into lines by Add or whole by
 * AddOne. Freeze makes IsFixedSize and IsReadOnly report true, and no method sets them back.
 * ToString joins the items with CRLF.
 */
using System;
using System.IO;
using System.Text;
using Xceed.Utils.Collections;

namespace Xceed.Ftp
{
  public class StringList : ListBase
  {
    #region Constructors

    internal StringList()
    {
    }

    internal StringList( bool fixedSize, bool readOnly )
    {
      m_fixedSize = fixedSize;
      m_readOnly = readOnly;
    }

    /// <summary>
    /// The flags are not copied, so a copy starts out writable and can be filled or frozen on its
    /// own, as FtpReply.Lines freezes its copy.
    /// </summary>
    internal StringList( StringList template )
      : base( template )
    {
    }

    #endregion

    #region Public properties

    public override bool IsFixedSize
    {
      get
      {
        return m_fixedSize;
      }
    }

    public override bool IsReadOnly
    {
      get
      {
        return m_readOnly;
      }
    }

    public string this[ int index ]
    {
      get
      {
        return ( string )this.ListGetItem( index );
      }
    }

    #endregion

    #region Public methods

    public override string ToString()
    {
      StringBuilder text = new StringBuilder();

      for( int i = 0; i < this.Count; i++ )
      {
        if( i > 0 )
          text.Append( "\r\n" );

        text.Append( this[ i ] );
      }

      return text.ToString();
    }

    #endregion

    #region Internal methods

    // Adds each line of the value as an item; returns the index of the first one.
    internal int Add( string value )
    {
      if( value == null )
        throw new ArgumentNullException( "value" );

      int first = -1;

      using( StringReader valueReader = new StringReader( value ) )
      {
        string line = null;

        // ReadLine splits on CR, LF or CRLF, so "a\r\nb" adds two items. An empty string adds
        // none, and the method then returns -1.
        while( ( line = valueReader.ReadLine() ) != null )
        {
          int index = this.ListAdd( line );

          if( first == -1 )
            first = index;
        }
      }

      return first;
    }

    // Adds the value as one item, as received.
    internal int AddOne( string value )
    {
      // No splitting here, so a value containing line breaks stays a single item.
      return this.ListAdd( value );
    }

    internal void Freeze()
    {
      m_fixedSize = true;
      m_readOnly = true;
    }

    #endregion

    #region Protected methods

    protected override void OnValidate( object value )
    {
      base.OnValidate( value );

      // Null fails the type test too, so nulls are rejected.
      if( !( value is string ) )
        throw new ArgumentException( "Only string types can be added to a StringList.", "value" );
    }

    #endregion

    #region Private fields

    private bool m_fixedSize;
    private bool m_readOnly;

    #endregion
  }
}
