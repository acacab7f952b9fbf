/*
 * Keeps three default label strings, indexed by DialogStrings, in a list that cannot grow or
 * shrink. Entries are loaded with InternalAdd at construction and then changed only through the
 * indexer. Each change raises Changed through NotifyListBase.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class DialogStringList : Xceed.Zip.Sfx.NotifyListBase
  {
    #region Constructors/Destructor
    
    internal DialogStringList() : base()
    {
      // InternalAdd bypasses the fixed-size guard in ListAdd; the array order defines which
      // DialogStrings value reaches each string.
      foreach( string defaultDialogString in DefaultDialogStrings )
      {
        this.InternalAdd( defaultDialogString );
      }
    }
    
    internal DialogStringList( DialogStringList template ) : base( template )
    {
    }
    
    #endregion Constructors/Destructor

    #region Public Methods
    
    public bool Contains( string value )
    {
      return( this.ListContains( value ) );
    }
    
    public DialogStrings IndexOf( string value )
    {
      // An unmatched string gives -1, which is cast straight to DialogStrings.
      return( (DialogStrings)this.ListIndexOf( value ) );
    }
    
    public string this[ DialogStrings index ]
    {
      get
      {
        return( (string)this.ListGetItem( (int) index ) );
      }
      set
      {
        this.ListSetItem( (int) index, value );
      }
    }

    public void Clear()
    {
      for( int i = 0; i < this.Count; i++ )
      {
        // Blanks entries rather than removing them and raises one Changed for each one.
        this[ (DialogStrings) i ] = string.Empty;
      }
    }
    
    #endregion Public Methods
    
    #region Protected Methods
    /// <summary>
    /// True here makes ListBase's add, insert, remove and clear wrappers throw
    /// NotSupportedException.
    /// </summary>
    public override bool IsFixedSize
    {
      get
      {
        return ( true );
      }
    }
    
    // Returns true if all the collection is read-only, false otherwise.
    public override bool IsReadOnly
    {
      get
      {
        return ( false );
      }
    }

    protected override void OnValidate(object value)
    {
      base.OnValidate(value);
      if( !( value is string ) )
        throw new ArgumentException( "Only string types can be added to a DialogStringList.", "value" );
    }
    #endregion Protected Methods
    
    #region Static Variables
    
    private static readonly string[] DefaultDialogStrings = new string[]
      {
        "Overall progress:",
        "The Xceed Zip Self-Extractor",
        "Current destination folder:"
      };
    #endregion Static Variables
  }
}
