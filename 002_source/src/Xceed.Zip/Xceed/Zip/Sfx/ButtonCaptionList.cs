/*
 * Keeps an editable caption for each button in a list whose length is set once at construction,
 * with one string per Buttons value. The default constructor loads the captions with InternalAdd,
 * which skips the fixed-size check that ListAdd applies. After that, captions can only be replaced
 * through the Buttons indexer. Each replacement raises the Changed event inherited from
 * NotifyListBase.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ButtonCaptionList : Xceed.Zip.Sfx.NotifyListBase
  {
    #region Constructors/Destructor
    
    internal ButtonCaptionList() : base()
    {
      // A caption's position in DefaultButtonCaptions becomes the index that the Buttons indexer
      // reads, so the first caption here is what (Buttons)0 returns.
      foreach( string defaultButtonCaption in DefaultButtonCaptions )
      {
        this.InternalAdd( defaultButtonCaption );
      }
    }
    
    /// <summary>
    /// Copies the template's caption references into a new array of the same length, so later
    /// replacements in either list do not affect the other.
    /// </summary>
    internal ButtonCaptionList( ButtonCaptionList template ) : base( template )
    {
    }
    
    #endregion Constructors/Destructor

    #region Public Methods
    
    public bool Contains( string value )
    {
      return( this.ListContains( value ) );
    }
    
    public Buttons IndexOf( string value )
    {
      // When no caption is equal, ListIndexOf returns -1, and that -1 is cast to Buttons without
      // any check.
      return( (Buttons)this.ListIndexOf( value ) );
    }
    
    public string this[ Buttons index ]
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
        // Each caption is blanked instead of removed, because ListClear throws on a fixed-size
        // list; Changed fires once for every entry.
        this[ (Buttons) i ] = string.Empty;
      }
    }
    
    #endregion Public Methods
    
    #region Protected Methods
    /// <summary>
    /// Returning true makes ListAdd, ListInsert, ListRemove, ListRemoveAt and ListClear throw
    /// NotSupportedException, while ListSetItem still allows replacing captions.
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
      // The base check runs first, so null fails with ArgumentNullException before this type test
      // is reached.
      if( !( value is string ) )
        throw new ArgumentException( "Only string types can be added to a ButtonCaptionList.", "value" );
    }
    #endregion Protected Methods
    
    #region Static Variables
    
    private static readonly string[] DefaultButtonCaptions = new string[]
      {
        "&Ok",
        "&Cancel",
        "&Abort",
        "&Skip",
        "Al&ways skip",
        "&Yes",
        "&No",
        "A&ll",
        "N&one",
        "&Continue",
        "&Exit",
        "&Agree",
        "&Refuse"
      };
    #endregion Static Variables
  }
}
