/*
 * Provides a growable list of FileCopy entries with typed wrappers over ListBase. Adds, inserts
 * and removes pass through validation and the NotifyListBase hooks. Those hooks attach the list to
 * each entry's Changed event and raise the list's own Changed for both structural changes and
 * entry edits.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class FileCopyList : Xceed.Zip.Sfx.NotifyListBase
  {
    #region Constructors/Destructor
    
    internal FileCopyList() : base()
    {
    }
    
    internal FileCopyList( FileCopyList template ) : base( template )
    {
    }
    #endregion Constructors/Destructor

    #region Public Methods
    
    public bool Contains( FileCopy value )
    {
      return( this.ListContains( value ) );
    }
    
    public int IndexOf( FileCopy value )
    {
      return( this.ListIndexOf( value ) );
    }
    
    public FileCopy this[ int index ]
    {
      get
      {
        // Indexes outside 0 to Count-1 are rejected by the range check in ListGetItem.
        return( (FileCopy) this.ListGetItem( index ) );
      }
    }
    
    public void RemoveAt( int index )
    { 
      // Detaching from the entry's Changed event happens in OnRemoveComplete, after the slot has
      // been closed up.
      this.ListRemoveAt( index );
    }

    public void Insert( int index, FileCopy value )
    {
      this.ListInsert( index, value );
    }
    
    public void Remove( FileCopy value )
    {
      this.ListRemove( value );
    }
    
    public void Clear()
    { 
      this.ListClear();
    }
    
    public int Add( FileCopy value )
    {
      return( this.ListAdd( value ) );
    }

    public int Add( string sourceFileName, string destinationFileName )
    {
      // Any string values are accepted, including null, because FileCopy does not check its
      // arguments.
      return( this.ListAdd( new FileCopy( sourceFileName, destinationFileName ) ) );
    }
    
    public void AddRange( FileCopy[] values )
    {
      // A null element stops the loop with ArgumentNullException, and elements added before it
      // stay in the list.
      foreach( FileCopy item in values )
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
        // False is required; otherwise ListAdd, ListInsert, ListRemove and ListClear would throw
        // NotSupportedException.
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
      if( !( value is FileCopy ) )
        throw new ArgumentException( "Only FileCopy types can be added to a FileCopyList.", "value" );
    }

    #endregion Protected Methods
  }
}
