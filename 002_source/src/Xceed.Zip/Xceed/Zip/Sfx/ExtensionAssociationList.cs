/*
 * Provides a growable, typed list of ExtensionAssociation items on top of NotifyListBase. Each
 * typed method forwards to a ListBase List* method, which validates the item and runs the insert,
 * remove or clear hooks. Those hooks subscribe the list to each item's Changed event, so editing a
 * stored association also raises the list's Changed.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ExtensionAssociationList : Xceed.Zip.Sfx.NotifyListBase
  {
    #region Constructors/Destructor
    
    /// <summary>
    /// The list starts empty, unlike the caption and message lists, which are filled with defaults.
    /// </summary>
    internal ExtensionAssociationList() : base()
    {
    }
    
    internal ExtensionAssociationList( ExtensionAssociationList template ) : base( template )
    {
    }
    #endregion Constructors/Destructor

    #region Public Methods
    
    public bool Contains( ExtensionAssociation value )
    {
      return( this.ListContains( value ) );
    }
    
    public int IndexOf( ExtensionAssociation value )
    {
      return( this.ListIndexOf( value ) );
    }
    
    public ExtensionAssociation this[ int index ]
    {
      get
      {
        return( (ExtensionAssociation) this.ListGetItem( index ) );
      }
    }
    
    public void RemoveAt( int index )
    { 
      this.ListRemoveAt( index );
    }

    public void Insert( int index, ExtensionAssociation value )
    {
      this.ListInsert( index, value );
    }
    
    public void Remove( ExtensionAssociation value )
    {
      // An association that is not in the list is ignored, but a null argument throws
      // ArgumentNullException during validation.
      this.ListRemove( value );
    }
    
    public void Clear()
    { 
      this.ListClear();
    }
    
    public int Add( ExtensionAssociation value )
    {
      return( this.ListAdd( value ) );
    }

    /// <summary>
    /// Builds a new association from the strings and appends it; the returned index equals the
    /// Count before the call, for example 0 on an empty list.
    /// </summary>
    public int Add( string extension, string application, string description )
    {
      return( this.ListAdd( new ExtensionAssociation( extension, application, description ) ) );
    }
    
    public void AddRange( ExtensionAssociation[] values )
    {
      // Items are added one at a time, so Changed fires for each one. A null element throws after
      // the earlier items are already in the list, and a null array throws at the foreach.
      foreach( ExtensionAssociation item in values )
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
        // This must stay false, because every List* mutator in ListBase throws
        // NotSupportedException on a fixed-size list.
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
      if( !( value is ExtensionAssociation ) )
        throw new ArgumentException( "Only ExtensionAssociation types can be added to a ExtensionAssociationList.", "value" );
    }

    #endregion Protected Methods
  }
}
