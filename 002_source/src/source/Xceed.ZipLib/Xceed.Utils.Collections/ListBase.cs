/*
 * Implements IList over an object array, m_array, whose first m_count slots hold the items; later
 * slots are spare capacity. Public IList calls go to protected List* methods, which check
 * IsReadOnly and IsFixedSize and then call Internal* methods. Those methods validate the value,
 * run an On* hook that can cancel the step, update the array and m_version, and then run an
 * On*Complete hook. Insert and set undo their change if the complete hook throws. The Array*
 * methods change storage directly, with no validation or hooks, and every change bumps m_version
 * so that live enumerators fail.
 */
namespace Xceed.Utils.Collections
{
  using System;
  using System.Collections;
  using System.ComponentModel;
  
  using Xceed.Utils.Exceptions;
  
  /// <summary>
  /// ListBindable(false) tells component designers not to offer this list as a bindable data
  /// source.
  /// </summary>
  [ListBindable( false )]
  public abstract class ListBase : IList
  {
    #region Constants

    /// <summary>
    /// The capacity used when an empty array first has to grow.
    /// </summary>
    private const int DefaultCapacity = 16;
    
    #endregion

    #region Variables

    /// <summary>
    /// Slots at m_count and beyond are spare and are set back to null when items are removed.
    /// </summary>
    private object[]	m_array        = null;
    private int			m_count        = 0;
    private readonly object	m_syncRoot     = new object();
    
    /// <summary>
    /// Incremented by every structural change or item write, so an Enumerator can detect that the
    /// list was modified.
    /// </summary>
    [NonSerialized]
    private int			m_version      = 0;

    #endregion

    #region Public Interface

    #region Explicit IList Implementation

    void IList.RemoveAt( int index )
    {
      ListRemoveAt( index );
    }

    void IList.Insert( int index, object value )
    {
      ListInsert( index, value );
    }

    void IList.Remove( object value )
    {
      ListRemove( value );
    }

    bool IList.Contains( object value )
    {
      return ListContains( value );
    }

    void IList.Clear()
    {
      ListClear();
    }

    int IList.IndexOf( object value )
    {
      return ListIndexOf( value );
    }

    int IList.Add( object value )
    {
      return ListAdd( value );
    }

    /// <summary>
    /// The setter goes through ListSetItem, which checks only IsReadOnly, so fixed-size lists still
    /// allow items to be replaced.
    /// </summary>
    object IList.this[ int index ]
    {
      get
      {
        return ListGetItem( index );
      }
      set
      {
        ListSetItem( index, value );
      }
    }

    #endregion
    
    #region IsFixedSize
    
    public virtual bool IsFixedSize
    {
      get
      {
        return ( false );
      }
    }
    
    #endregion

    #region IsReadOnly

    public virtual bool IsReadOnly
    {
      get
      {
        return ( false );
      }
    }

    #endregion

    #region ListRemoveAt
    
    /// <summary>
    /// Each List* mutator rejects read-only and fixed-size lists with NotSupportedException before
    /// any validation or hook runs.
    /// </summary>
    protected void ListRemoveAt( int index )
    {
      if ( IsReadOnly || IsFixedSize )
        throw new NotSupportedException( "Cannot remove an item from a ReadOnly or FixedSize list." );

      InternalRemoveAt( index );
    }
    
    #endregion

    #region ListInsert
    
    protected void ListInsert( int index, object value )
    {
      if ( IsReadOnly || IsFixedSize )
        throw new NotSupportedException( "Cannot insert an item in a ReadOnly or FixedSize list." );

      InternalInsert( index, value );
    }
    
    #endregion

    #region ListRemove
    
    protected void ListRemove( object value )
    {
      if ( IsReadOnly || IsFixedSize )
        throw new NotSupportedException( "Cannot remove an item from a ReadOnly or FixedSize list." );

      InternalRemove( value );
    }
    
    #endregion

    #region ListContains
    
    protected bool ListContains( object value )
    {
      // The search covers only the first m_count slots and uses Object.Equals, so spare null slots
      // are never matched.
      return ( -1 != Array.IndexOf( m_array, value, 0, m_count ) );
    }
    
    #endregion

    #region ListClear
    
    protected void ListClear()
    {
      if ( IsReadOnly || IsFixedSize )
        throw new NotSupportedException( "Cannot clear a ReadOnly or FixedSize list." );

      InternalClear();
    }
    
    #endregion

    #region ListIndexOf
    
    protected int ListIndexOf( object value )
    {
      // Returns the first index whose item equals the value, or -1 when there is none.
      return ( Array.IndexOf( m_array, value, 0, m_count ) );
    }
    
    #endregion

    #region ListAdd
    
    protected int ListAdd( object value )
    {
      if ( IsReadOnly || IsFixedSize )
        throw new NotSupportedException( "Cannot add an item to a ReadOnly or FixedSize list." );

      return ( InternalAdd( value ) );
    }
    
    #endregion

    #region ListGetItem

    protected object ListGetItem( int index )
    {
      // The valid range is 0 to Count-1; for example, index 3 fails when Count is 3.
      if ( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      return ( m_array[ index ] );
    }
    
    #endregion

    #region ListSetItem
    
    protected void ListSetItem( int index, object value )
    {
      if ( IsReadOnly )
        throw new NotSupportedException( "Cannot set the value of an item contained in a ReadOnly list." );
      
      InternalSetItem( index, value );
    }
    
    #endregion

    #region Array
    
    /// <summary>
    /// Exposes the whole backing array, whose Length can be larger than Count.
    /// </summary>
    protected Array Array
    {
      get
      {
        return ( m_array );
      }
    }
    
    #endregion

    #region ArrayAdd
    
    /// <summary>
    /// Appends without validation or hooks. At full capacity the array grows first; for example,
    /// Count 16 and Length 16 grow to 32.
    /// </summary>
    protected int ArrayAdd( object value )
    {
      int retVal = m_count;
      if ( m_count == m_array.Length )
        EnsureCapacity( checked( m_count + 1 ) );

      m_array[ retVal ] = value;
      ++m_count;
      ++m_version;

      return ( retVal );
    }
    
    #endregion

    #region ArrayInsert

    /// <summary>
    /// Unlike ArrayAdd, this checks the index, which may run from 0 to Count, where Count means
    /// append.
    /// </summary>
    protected void ArrayInsert( int index, object value )
    {
      if ( ( index < 0 ) || ( index > m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than or equal to Count." );
      }

      if ( m_count == m_array.Length )
        EnsureCapacity( checked( m_count + 1 ) );

      // Shifts the tail right by one; for example, inserting at 1 with Count 3 moves slots 1 and 2
      // into 2 and 3.
      if ( index < m_count )
        Array.Copy( m_array, index, m_array, checked( index + 1 ), checked( m_count - index ) );

      m_array[ index ] = value;
      ++m_count;
      ++m_version;
    }
    
    #endregion

    #region ArrayRemoveAt
    
    protected void ArrayRemoveAt( int index )
    {
      if ( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      // Count is lowered first so that it can serve both as the shift length and as the slot to
      // release. With Count 4 and index 1, slots 2 and 3 move to 1 and 2, and slot 3 is set to
      // null.
      --m_count;
      if ( index < m_count )
        Array.Copy( m_array, checked( index + 1 ), m_array, index, checked( m_count - index ) );

      m_array[ m_count ] = null;
      ++m_version;
    }
    
    #endregion

    #region ArrayClear
    
    protected void ArrayClear()
    {
      // Releases the capacity by swapping in an empty array instead of nulling the old slots.
      m_array	= new object[0];
      m_count = 0;
      ++m_version;
    }
    
    #endregion

    #region ArrayInit
    
    protected void ArrayInit( object[] objects )
    {
      // The backing array becomes an exact-size copy of the given items, and none of them are
      // validated.
      m_count = objects.Length;
      m_array = new object[ m_count ];
      objects.CopyTo( m_array, 0 );
      ++m_version;
    }
    
    #endregion

    #region ArraySetChildIndex

    /// <summary>
    /// Moves an existing child to newIndex, clamped to 0 through Count-1, and shifts the items in
    /// between by one slot. It returns false when the position does not change.
    /// </summary>
    internal bool ArraySetChildIndex( object child, int newIndex )
    {
      if ( child == null )
      { throw new ArgumentNullException( "child" ); }

      
      // Because matching uses Equals, only the first equal item is moved.
      int oldIndex = this.ListIndexOf( child );
      if ( oldIndex == -1 )
      { throw new ArgumentException( "The specified child does not exist in this collection.", "child" ); }

      if ( newIndex < 0 )
      { newIndex = 0; }

      if ( newIndex >= m_count )
      { newIndex = checked( m_count - 1 ); }

      if ( newIndex == oldIndex )
      {
        return false;
      }
      else if ( newIndex < oldIndex )
      {
        // Moving to the left shifts the gap's items right. For example, in A B C D, moving D from
        // 3 to 1 copies B C into slots 2 and 3, then writes D at 1, giving A D B C.
        Array.Copy( m_array, newIndex, m_array, checked( newIndex + 1 ), checked( oldIndex - newIndex ) );
      }
      else
      {
        // Moving to the right shifts items left. For example, in A B C D, moving A from 0 to 2
        // copies B C into slots 0 and 1, then writes A at 2, giving B C A D.
        Array.Copy( m_array, checked( oldIndex + 1 ), m_array, oldIndex, checked( newIndex - oldIndex ) );
      }
      
      m_array[ newIndex ] = child;
      ++ m_version;
      return true;
    }

    #endregion

    #region InternalAdd
    
    /// <summary>
    /// This is protected internal and has no fixed-size check, which lets the fixed caption and
    /// message lists load their defaults through it.
    /// </summary>
    protected internal int InternalAdd( object value )
    {
      this.OnValidate( value );

      bool handled = false;
      // The item is appended at Count unless OnInsert changes the index. If OnInsert sets the
      // flag, nothing is stored and -1 is returned.
      int index = m_count;
      this.OnInsert( ref index, value, ref handled );

      if ( ! handled )
      {
        if ( m_count == m_array.Length )
          EnsureCapacity( checked( m_count + 1 ) );

        m_array[ index ] = value;
        ++ m_count;
        ++ m_version;
        try
        {
          this.OnInsertComplete( index, value );
        }
        catch
        {
          // If the completion hook throws, the append is undone: the slot is cleared, Count is
          // restored and the exception is rethrown.
          -- m_count;
          m_array[ m_count ] = null;
          ++ m_version;
          
          throw;
        }

        return ( index );
      }
      
      return ( -1 );
    }
    
    #endregion

    #region InternalInsert

    protected internal void InternalInsert( int index, object value )
    {
      // The index is range-checked before OnInsert runs, so a hook that changes it is not checked
      // again.
      if ( ( index < 0 ) || ( index > m_count ) )
      { ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than or equal to Count." ); }

      this.OnValidate( value );

      bool handled = false;
      this.OnInsert( ref index, value, ref handled );

      if ( ! handled )
      {
        if ( m_count == m_array.Length )
          EnsureCapacity( checked( m_count + 1 ) );

        // Items from index onward move one slot to the right to open the gap.
        if ( index < m_count )
          Array.Copy( m_array, index, m_array, checked( index + 1 ), checked ( m_count - index ) );

        m_array[ index ] = value;
        ++m_count;
        ++m_version;
        try
        {
          this.OnInsertComplete( index, value );
        }
        catch
        {
          // The rollback reverses the shift, so a failed OnInsertComplete leaves the items in
          // their original order.
          -- m_count;
          if ( index < m_count )
            Array.Copy( m_array, checked( index + 1 ), m_array, index, checked( m_count - index ) );
          m_array[ m_count ] = null;
          ++ m_version;

          throw;
        }
      }
    }
    
    #endregion

    #region InternalRemoveAt
    
    protected internal void InternalRemoveAt( int index )
    {
      if ( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      object value = m_array[ index ];
      bool handled = false;
      
      // OnRemove can cancel the removal by setting the flag, in which case nothing changes.
      this.OnRemove( index, value, ref handled );

      if ( ! handled )
      {
        m_count = checked( m_count - 1 );
        if ( index < m_count )
          Array.Copy( m_array, checked( index + 1 ), m_array, index, checked( m_count - index ) );

        m_array[m_count] = null;
        ++m_version;

        // OnRemoveComplete is not wrapped in a rollback, so if it throws, the item stays removed.
        this.OnRemoveComplete( index, value );
      }
    }
    
    #endregion
    
    #region InternalRemove
    
    protected internal void InternalRemove( object value )
    {
      // Validation runs first, so null throws even though it could never be found. A value that is
      // not present is ignored.
      this.OnValidate( value );
      int index = this.ListIndexOf( value );
      if ( index != -1 )
      {
        this.InternalRemoveAt( index );
      }
    }
    
    #endregion

    #region InternalClear
    
    protected internal void InternalClear()
    {
      bool handled = false;
      // OnClear sees the list while all its items are still present, and it can cancel the clear.
      this.OnClear( ref handled );

      if ( ! handled )
      {
        m_array	= new object[0];
        m_count = 0;
        ++ m_version;
        
        this.OnClearComplete();
      }
    }
    
    #endregion

    #region InternalSetItem
    
    protected internal void InternalSetItem( int index, object value )
    {
      if ( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }
      
      // The range check comes before validation, so a bad index is reported even when the value is
      // also invalid.
      this.OnValidate( value );

      object oldValue = m_array[ index ];
      bool handled = false;
      
      this.OnSet( index, oldValue, value, ref handled );

      if ( ! handled )
      {
        m_array[ index ] = value;
        ++m_version;
        
        try
        {
          this.OnSetComplete( index, oldValue, value );
        }
        catch
        {
          // A failing OnSetComplete restores the old item before the exception is rethrown, but
          // m_version stays bumped.
          m_array[ index ] = oldValue;
          throw;
        }
      }
    }
    
    #endregion

    #region CopyTo
    
    public void CopyTo( Array array, int startIndex )
    {
      // The available room is the destination length minus startIndex; for example, length 10 at
      // startIndex 4 leaves room for 6, so Count 7 throws.
      if ( m_count > checked( array.GetUpperBound(0) + 1 - startIndex ) )
      {
        throw new ArgumentException( "Destination array is not long enough." );
      }

      Array.Copy( m_array, 0, array, startIndex, m_count );
    }
    
    public bool IsSynchronized
    {
      get
      {
        // Reports the backing array's own value; the list itself never locks on anything.
        return ( m_array.IsSynchronized );
      }
    }
    
    public int Count
    {
      get
      {
        return ( m_count );
      }
    }

    public object SyncRoot
    {
      get
      {
        // Each list has its own private lock object, which callers can use to coordinate access
        // from outside.
        return ( m_syncRoot );
      }
    }
    #endregion

    #region GetEnumerator

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ( new Enumerator( this ) );
    }

    #endregion // GetEnumerator

    #endregion

    #region Constructors/Destructor

    protected ListBase()
    {
      // Starts with a zero-length array, so the first add grows it to DefaultCapacity.
      m_array = new object[0];
    }

    protected ListBase( int initialCapacity )
    {
      m_array = new object[initialCapacity];
    }

    protected ListBase( ListBase template )
      : this()
    {
      if ( template == null )
        throw new ArgumentNullException( "template" );

      // Copies the template's item references into an exact-size array; m_version is not copied
      // and starts at zero.
      m_count = template.m_count;
      if ( m_count != 0 )
      {
        m_array = new object[m_count];
        Array.Copy( template.m_array, 0, m_array, 0, m_count );
      }
      else
      {
        m_array = new object[0];
      }
    }

    #endregion

    #region EnsureCapacity

    /// <summary>
    /// Grows only when the array is shorter than min. An empty array grows to 16 and a longer one
    /// doubles, unless min is larger; for example, length 16 with min 17 becomes 32. Doubling
    /// beyond int range throws OverflowException.
    /// </summary>
    protected void EnsureCapacity( int min )
    {
      int length = m_array.Length;
      if ( length >= min )
        return;

      int newCapacity = ( length == 0 ) ? DefaultCapacity : checked( length * 2 );
      if ( newCapacity < min )
        newCapacity = min;

      object[] destinationArray = new object[newCapacity];
      Array.Copy( m_array, 0, destinationArray, 0, length );
      m_array = destinationArray;
    }

    #endregion

    #region Virtual Methods

    #region OnInsert
    
    /// <summary>
    /// Setting cancel to true makes the caller skip the insert entirely; index is passed by ref so
    /// that a hook can choose another slot.
    /// </summary>
    protected virtual void OnInsert( ref int index, object value, ref bool cancel )
    {
    }
    
    #endregion

    #region OnInsertComplete
    
    protected virtual void OnInsertComplete( int index, object value )
    {
    }
    
    #endregion

    #region OnRemove
    
    protected virtual void OnRemove( int index, object value, ref bool cancel )
    {
    }
    
    #endregion

    #region OnRemoveComplete
    
    protected virtual void OnRemoveComplete( int index, object value )
    {
    }
    
    #endregion

    #region OnClear
    
    /// <summary>
    /// Setting cancel to true keeps all items, and OnClearComplete is not called.
    /// </summary>
    protected virtual void OnClear( ref bool cancel )
    {
    }
    
    #endregion

    #region OnClearComplete
    
    protected virtual void OnClearComplete()
    {
    }
    
    #endregion
    
    #region OnSet
    
    protected virtual void OnSet( int index, Object oldValue, Object newValue, ref bool cancel )
    {
    }
    
    #endregion

    #region OnSetComplete
    
    protected virtual void OnSetComplete( int index, Object oldValue, Object newValue )
    {
    }
    
    #endregion

    #region OnValidate
    
    /// <summary>
    /// Every Internal* path that stores or removes by value calls this first, so null is never
    /// accepted.
    /// </summary>
    protected virtual void OnValidate( object value )
    {
      if ( value == null ) { throw new ArgumentNullException( "value" ); }
    }
    
    #endregion
    
    #endregion

    #region Enumerator Class

    private class Enumerator : IEnumerator
    {
      #region Constructor
      
      /// <summary>
      /// Records the list's version at creation; any change to the list after that makes MoveNext
      /// throw.
      /// </summary>
      internal Enumerator( ListBase list )
      {
        m_listBase = list;
        m_currentIndex = -1;
        m_version = list.m_version;
      }

      #endregion // Constructor
      
      #region Variables

      private ListBase  m_listBase;
      private int       m_currentIndex;
      private int       m_version;

      #endregion // Variables

      #region Methods

      #region MoveNext

      public bool MoveNext()
      {
        if ( m_version != m_listBase.m_version )
          throw new InvalidOperationException( "Collection was modified; enumeration operation may not execute." );

        ++ m_currentIndex;

        // Past the end, the index is pinned at Count, so repeated MoveNext calls keep returning
        // false.
        if ( m_currentIndex >= m_listBase.m_count )
        {
          m_currentIndex = m_listBase.m_count;
          return ( false );
        }
        
        return ( true );
      }

      #endregion // MoveNext
      
      #region Reset

      public void Reset()
      {
        // Reset does not refresh the stored version, so an enumerator over a list that has changed
        // keeps throwing.
        m_currentIndex = -1;
      }

      #endregion // Reset

      #endregion // Methods

      #region Properties

      #region Current

      public object Current
      {
        get
        {
          // Reading Current before the first MoveNext or after the end reaches ListGetItem's range
          // check with -1 or Count.
          return ( m_listBase.ListGetItem( m_currentIndex ) );
        }
      }

      #endregion // Current

      #endregion // Properties
    }
    #endregion // Enumerator Class
  }
}
