/*
 * Holds a list of single-line strings built on NotifyListBase. The public members that take a
 * string either reject carriage returns and line feeds or split on them. Add breaks its text into
 * lines and appends each line, while the indexer, Insert, Contains, IndexOf and Remove throw on a
 * line break. Lists built from a given value or array are marked fixed size once filled, and Clear
 * then blanks their entries instead of removing them.
 */
using System;
using System.IO;

using Xceed.Utils.Exceptions;

namespace Xceed.Zip.Sfx
{
  public class StringList : NotifyListBase
  {
    internal StringList()
    {
    }

    internal StringList( string value )
    {
      this.Add( value );
      // The flag is set after the lines are added, so the count stays at the number of lines the
      // value produced; for example, "a\nb" gives two entries.
      m_fixedSize = true;
    }

    internal StringList( string[] fixedContents )
    {
      this.AddRange( fixedContents );
      m_fixedSize = true;
    }

    /// <summary>
    /// Only the base constructor receives the template; m_fixedSize keeps its default of false
    /// here.
    /// </summary>
    internal StringList( StringList template )
      : base( template )
    {
    }

    public bool Contains( string value )
    {
      // A null value skips the line-break check and goes straight to the base lookup.
      if( value != null )
      {
        if( value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
          throw new ArgumentException( "The value cannot contain a line feed or carriage return." );
      }

      return this.ListContains( value );
    }

    public int IndexOf( string value )
    {
      if( value != null )
      {
        if( value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
          throw new ArgumentException( "The value cannot contain a line feed or carriage return." );
      }

      return this.ListIndexOf( value );
    }

    public string this[ int index ]
    {
      get
      {
        return ( string )this.ListGetItem( index );
      }

      set
      {
        if( value != null )
        {
          if( value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
            throw new ArgumentException( "The value cannot contain a line feed or carriage return." );
        }

        this.ListSetItem( index, value );
      }
    }

    public void RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    public void Insert( int index, string value )
    {
      if( value != null )
      {
        if( value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
          throw new ArgumentException( "The value cannot contain a line feed or carriage return." );
      }

      this.ListInsert( index, value );
    }

    public void Remove( string value )
    {
      if( value != null )
      {
        if( value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
          throw new ArgumentException( "The value cannot contain a line feed or carriage return." );
      }

      this.ListRemove( value );
    }

    public void Clear()
    {
      // A fixed-size list keeps its count: a list with two entries becomes two empty strings.
      if( this.IsFixedSize )
      {
        for( int i = 0; i < this.Count; i++ )
        {
          this[ i ] = String.Empty;
        }

        return;
      }

      this.ListClear();
    }

    public int Add( string value )
    {
      int last = -1;

      // StringReader splits on \r, \n or \r\n, so "a\r\nb" appends "a" then "b" and returns the
      // index of "a". An empty string yields no lines and returns -1, and a null value makes the
      // StringReader constructor throw ArgumentNullException.
      using( StringReader valueReader = new StringReader( value ) )
      {
        string line = null;

        while( ( line = valueReader.ReadLine() ) != null )
        {
          int result = this.ListAdd( line );

          // Only the index of the first appended line is kept.
          if( last == -1 )
            last = result;
        }
      }

      return last;
    }

    public void AddRange( string[] values )
    {
      foreach( string value in values )
      {
        this.Add( value );
      }
    }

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
        return false;
      }
    }

    /// <summary>
    /// Base validation runs first; then any value that is not a string, including null, is refused.
    /// </summary>
    protected override void OnValidate( object value )
    {
      base.OnValidate( value );

      if( !( value is string ) )
        throw new ArgumentException( "Only string types can be added to a StringList.", "value" );
    }

    private bool m_fixedSize;
  }
}
