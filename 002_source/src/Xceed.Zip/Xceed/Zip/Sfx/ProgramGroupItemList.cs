/*
 * Provides a growable, typed list of ProgramGroupItem entries on top of NotifyListBase. Every
 * mutation passes through ListBase's guards, validation and hooks. The hooks attach the list to
 * each item's Changed event, and a ProgramGroup watching this list hears about both structural
 * changes and item edits.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ProgramGroupItemList : Xceed.Zip.Sfx.NotifyListBase
  {
    #region Constructors/Destructor
    
    internal ProgramGroupItemList() : base()
    {
    }
    
    internal ProgramGroupItemList( ProgramGroupItemList template ) : base( template )
    {
    }
    #endregion Constructors/Destructor

    #region Public Methods
    
    public bool Contains( ProgramGroupItem value )
    {
      return( this.ListContains( value ) );
    }
    
    public int IndexOf( ProgramGroupItem value )
    {
      return( this.ListIndexOf( value ) );
    }
    
    public ProgramGroupItem this[ int index ]
    {
      get
      {
        return( (ProgramGroupItem) this.ListGetItem( index ) );
      }
    }
    
    public void RemoveAt( int index )
    { 
      this.ListRemoveAt( index );
    }

    public void Insert( int index, ProgramGroupItem value )
    {
      this.ListInsert( index, value );
    }
    
    public void Remove( ProgramGroupItem value )
    {
      // Removes only the first entry that is equal to the argument; an absent item is ignored.
      this.ListRemove( value );
    }
    
    public void Clear()
    { 
      this.ListClear();
    }
    
    public int Add( ProgramGroupItem value )
    {
      return( this.ListAdd( value ) );
    }

    public int Add( string description, string fileToOpen )
    {
      // Creates the item from the two strings; the returned index equals the previous Count.
      return( this.ListAdd( new ProgramGroupItem( description, fileToOpen )  ) );
    }
    
    public void AddRange( ProgramGroupItem[] values )
    {
      // Each item is added and announced separately, and a null element throws after the earlier
      // items have been kept.
      foreach( ProgramGroupItem item in values )
      {
        this.Add( item );
      }
    }
    #endregion Public Methods
    
    #region Protected Methods

    // Returns true if the collection size is fixed.
    public override bool IsFixedSize
    {
      get
      {
        // Must remain false, because ListBase's List* mutators throw NotSupportedException for a
        // fixed-size list.
        return( false );
      }
    }
    
    // Returns true if all the collection is read-only, false otherwise.
    public override bool IsReadOnly
    {
      get
      {
        return( false );
      }
    }

    protected override void OnValidate(object value)
    {
      base.OnValidate(value);
      // Null is rejected by the base check first; any other non-ProgramGroupItem value fails here.
      if( !( value is ProgramGroupItem ) )
        throw new ArgumentException( "Only ProgramGroupItem types can be added to a ProgramGroupItemList.", "value" );
    }

    #endregion Protected Methods
  }
}
