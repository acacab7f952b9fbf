/*
 * Provides a growable list of RegistryKey entries built on NotifyListBase. The typed wrappers call
 * ListBase's List* methods, which check the list's mode, validate the item and run the hooks.
 * Those hooks keep the list subscribed to each key's Changed event.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class RegistryKeyList : Xceed.Zip.Sfx.NotifyListBase
  {
    #region Constructors/Destructor
    
    internal RegistryKeyList() : base()
    {
    }
    
    internal RegistryKeyList( RegistryKeyList template ) : base( template )
    {
    }
    #endregion Constructors/Destructor

    #region Public Methods
    
    public bool Contains( RegistryKey value )
    {
      return( this.ListContains( value ) );
    }
    
    public int IndexOf( RegistryKey value )
    {
      return( this.ListIndexOf( value ) );
    }
    
    public RegistryKey this[ int index ]
    {
      get
      {
        return( (RegistryKey) this.ListGetItem( index ) );
      }
    }
    
    public void RemoveAt( int index )
    { 
      this.ListRemoveAt( index );
    }

    public void Insert( int index, RegistryKey value )
    {
      this.ListInsert( index, value );
    }
    
    public void Remove( RegistryKey value )
    {
      // Only the first key that is equal to the argument is removed, and a key that is not present
      // leaves the list unchanged.
      this.ListRemove( value );
    }
    
    public void Clear()
    { 
      this.ListClear();
    }
    
    public int Add( RegistryKey value )
    {
      return( this.ListAdd( value ) );
    }

    public int Add( string keyName, string valueName, object value )
    {
      // RegistryKey's constructor checks the arguments first, so an empty key name or a null value
      // throws before the list changes.
      return( this.ListAdd( new RegistryKey( keyName, valueName, value ) ) );
    }
    
    public void AddRange( RegistryKey[] values )
    {
      // Keys are appended one by one; a null element stops the loop after the earlier keys have
      // been added and announced.
      foreach( RegistryKey item in values )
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
        // Must stay false, because every ListBase add, insert, remove and clear wrapper throws on
        // fixed-size lists.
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
      if( !( value is RegistryKey ) )
        throw new ArgumentException( "Only RegistryKey types can be added to a RegistryKeyList.", "value" );
    }

    #endregion Protected Methods
  }
}
