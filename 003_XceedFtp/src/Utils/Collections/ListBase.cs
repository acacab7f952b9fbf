/*
 * Keeps an untyped, array-backed list whose changes pass through overridable hooks, so derived
 * collections can validate, veto or react to each one. The explicit IList members forward to the
 * protected List* methods. Those reject changes when IsReadOnly or IsFixedSize is true, then call
 * the Internal* methods, which run OnValidate, the cancellable On* hook, the array update and the
 * On*Complete hook in that order. The Array* methods change storage directly, with no hooks or
 * checks. Each structural change bumps m_version, which the nested enumerator compares on every
 * MoveNext to detect changes made during enumeration.
 */
using System;
using System.Collections;
using System.ComponentModel;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Collections
{
  /// <summary>
  /// ListBindable(false) tells designers not to offer this list as a bindable data source.
  /// </summary>
  [ListBindable( false )]
  public abstract class ListBase : IList
  {
    #region Private Members

    /// <summary>
    /// Capacity used when growing from an empty array; see EnsureCapacity.
    /// </summary>
    private const int DefaultCapacity = 16;
    /// <summary>
    /// Backing store: only the first m_count slots hold items. The removal paths null the vacated
    /// last slot, so spare capacity keeps no references.
    /// </summary>
    private object [] m_array;
    /// <summary>
    /// Number of live items; the capacity is m_array.Length, which can be larger.
    /// </summary>
    private int m_count;
    /// <summary>
    /// Lock object returned by SyncRoot; no member of this class locks on it, so callers must lock
    /// on it themselves.
    /// </summary>
    private readonly object m_syncRoot = new object();
    /// <summary>
    /// Modification counter incremented by every add, insert, remove, set, clear, reorder and init;
    /// Enumerator snapshots it to detect changes.
    /// </summary>
    [NonSerialized]
    private int m_version;

    #endregion

    #region Explicit Implementation

    #region IList

    /// <summary>
    /// The explicit IList members route through the protected List* methods, so callers that see
    /// only the IList interface still get the read-only and fixed-size checks.
    /// </summary>
    void IList.RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    void IList.Insert( int index, object value )
    {
      this.ListInsert( index, value );
    }

    void IList.Remove( object value )
    {
      this.ListRemove( value );
    }

    bool IList.Contains( object value )
    {
      return this.ListContains( value );
    }

    void IList.Clear()
    {
      this.ListClear();
    }

    int IList.IndexOf( object value )
    {
      return this.ListIndexOf( value );
    }

    int IList.Add( object value )
    {
      return this.ListAdd( value );
    }

    /// <summary>
    /// Reads are bounds-checked against Count, not capacity. Writes are allowed on fixed-size lists
    /// but not on read-only ones.
    /// </summary>
    object IList.this[ int index ]
    {
      get
      {
        return this.ListGetItem( index );
      }
      set
      {
        this.ListSetItem( index, value );
      }
    }

    #endregion IList

    #endregion

    #region Public Properties

    #region IList Implementation

    /// <summary>
    /// Both flags default to false; derived classes override them, and the List* mutators consult
    /// them before any change.
    /// </summary>
    public virtual bool IsFixedSize
    {
      get
      {
        return false;
      }
    }

    public virtual bool IsReadOnly
    {
      get
      {
        return false;
      }
    }

    #endregion

    #endregion

    #region Protected Methods

    #region IList Implementation

    /// <summary>
    /// Each guard throws NotSupportedException when the list is read-only or fixed-size, before any
    /// hook runs or the index is checked.
    /// </summary>
    protected void ListRemoveAt( int index )
    {
      if( this.IsReadOnly || this.IsFixedSize )
      {
        throw new NotSupportedException( "Cannot remove an item from a ReadOnly or FixedSize list." );
      }

      this.InternalRemoveAt( index );
    }

    protected void ListInsert( int index, object value )
    {
      if( this.IsReadOnly || this.IsFixedSize )
      {
        throw new NotSupportedException( "Cannot insert an item in a ReadOnly or FixedSize list." );
      }

      this.InternalInsert( index, value );
    }

    /// <summary>
    /// The guard runs before InternalRemove validates the value, so a null value on a read-only
    /// list reports NotSupportedException rather than ArgumentNullException.
    /// </summary>
    protected void ListRemove( object value )
    {
      if( this.IsReadOnly || this.IsFixedSize )
      {
        throw new NotSupportedException( "Cannot remove an item from a ReadOnly or FixedSize list." );
      }

      this.InternalRemove( value );
    }

    /// <summary>
    /// Array.IndexOf compares with Equals and is limited to the first m_count slots, so spare
    /// capacity is never matched; the value is not validated here.
    /// </summary>
    protected bool ListContains( object value )
    {
      return ( Array.IndexOf<object>( m_array, value, 0, m_count ) != -1 );
    }

    protected void ListClear()
    {
      if( this.IsReadOnly || this.IsFixedSize )
      {
        throw new NotSupportedException( "Cannot clear a ReadOnly or FixedSize list." );
      }

      this.InternalClear();
    }

    /// <summary>
    /// Returns -1 when the value is not found; ArraySetChildIndex and InternalRemove test for that
    /// value.
    /// </summary>
    protected int ListIndexOf( object value )
    {
      return Array.IndexOf<object>( m_array, value, 0, m_count );
    }

    protected int ListAdd( object value )
    {
      if( this.IsReadOnly || this.IsFixedSize )
      {
        throw new NotSupportedException( "Cannot add an item to a ReadOnly or FixedSize list." );
      }

      return this.InternalAdd( value );
    }

    /// <summary>
    /// The check uses m_count rather than the array length, so spare capacity slots cannot be read.
    /// </summary>
    protected object ListGetItem( int index )
    {
      if( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      return m_array[ index ];
    }

    /// <summary>
    /// Only IsReadOnly is checked: a fixed-size list still allows items to be replaced, which
    /// FtpItemInfoList.Clear depends on.
    /// </summary>
    protected void ListSetItem( int index, object value )
    {
      if( this.IsReadOnly )
      {
        throw new NotSupportedException( "Cannot set the value of an item contained in a ReadOnly list." );
      }

      this.InternalSetItem( index, value );
    }

    #endregion

    /// <summary>
    /// Exposes the backing array itself, whose Length is the capacity and can exceed Count. Because
    /// this property is named Array, code in this class writes System.Array to reach the static
    /// type.
    /// </summary>
    protected Array Array
    {
      get
      {
        return m_array;
      }
    }

    /// <summary>
    /// Array* methods change storage directly and skip OnValidate, the hooks and the read-only and
    /// fixed-size checks, so even null can be stored. Example: with Count 16 and capacity 16,
    /// EnsureCapacity(17) grows the array to 32 before the write at index 16.
    /// </summary>
    protected int ArrayAdd( object value )
    {
      int index = m_count;

      // Increases the internal array's size if necessary.
      if( m_count == m_array.Length )
      {
        EnsureCapacity( m_count + 1 );
      }

      // Adds the new element.
      m_array[ index ] = value;

      // Increments the count.
      m_count++;

      // Increments the internal version.
      m_version++;

      // Returns the index of the new element.
      return index;
    }

    /// <summary>
    /// The index may equal Count, which appends. Example: with [a,b,c] and index 1, b and c are
    /// copied to slots 2 and 3, then the value is written at 1.
    /// </summary>
    protected void ArrayInsert( int index, object value )
    {
      if( ( index < 0 ) || ( index > m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than or equal to Count." );
      }

      // Increases the internal array's size if necessary.
      if( m_count == m_array.Length )
      {
        EnsureCapacity( m_count + 1 );
      }

      // Shifts the elements up if necessary.
      if( index < m_count )
      {
        System.Array.Copy( m_array, index, m_array, index + 1, m_count - index );
      }

      // Sets the new element.
      m_array[ index ] = value;

      // Increments the count.
      m_count++;

      // Increments the internal version.
      m_version++;
    }

    /// <summary>
    /// Count is decremented first, so m_count - index is the number of items after the removed one.
    /// Example: with [a,b,c,d] and index 1, Count becomes 3, c and d move to slots 1..2, and slot 3
    /// is nulled.
    /// </summary>
    protected void ArrayRemoveAt( int index )
    {
      if( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      // Decrements the count.
      m_count--;

      // Shifts the elements down.
      if( index < m_count )
      {
        System.Array.Copy( m_array, index + 1, m_array, index, m_count - index );
      }

      // Sets the last element to null.
      m_array[ m_count ] = null;

      // Increments the internal version.
      m_version++;
    }

    /// <summary>
    /// The old array is dropped rather than nulled, so capacity returns to zero and the next add
    /// grows it to DefaultCapacity.
    /// </summary>
    protected void ArrayClear()
    {
      m_array = new Object[ 0 ];
      m_count = 0;

      // Increments the internal version.
      m_version++;
    }

    /// <summary>
    /// Replaces the contents with a copy of the given array, so capacity equals its length. Later
    /// changes to that array do not affect the list, though the elements are the same references.
    /// </summary>
    protected void ArrayInit( Object [] objects )
    {
      m_count = objects.Length;
      m_array = new object[ m_count ];
      objects.CopyTo( m_array, 0 );

      m_version++;
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Moves an existing item to newIndex and shifts the items in between; returns false when
    /// nothing moves, and runs no hooks. Out-of-range targets are clamped into 0..Count-1. Example:
    /// in [a,b,c,d], moving d (index 3) to 1 copies b and c up to 2..3, then writes d at 1, giving
    /// [a,d,b,c]. Moving a to 10 clamps to 3, copies b, c and d down to 0..2, and gives [b,c,d,a].
    /// </summary>
    internal bool ArraySetChildIndex( object child, int newIndex )
    {
      if( child == null )
      {
        throw new ArgumentNullException( "child" );
      }

      int index = this.ListIndexOf( child );
      if( index == -1 )
      {
        throw new ArgumentException( "The specified child does not exist in this collection.", "child" );
      }
      if( newIndex < 0 )
      {
        newIndex = 0;
      }

      if( newIndex >= m_count )
      {
        newIndex = m_count - 1;
      }

      if( newIndex == index )
      {
        return false;
      }
      else if( newIndex < index )
      {
        // Move down
        System.Array.Copy( m_array, newIndex, m_array, newIndex + 1, index - newIndex );
      }
      else
      {
        // Move up
        System.Array.Copy( m_array, index + 1, m_array, index, newIndex - index );
      }

      m_array[ newIndex ] = child;

      // Increments the internal version.
      m_version++;

      return true;
    }

    #endregion

    #region Protected Internal Methods

    /// <summary>
    /// Returns the index where the item was stored, or -1 when OnInsert cancels. OnValidate may
    /// throw before anything changes.
    /// </summary>
    protected internal int InternalAdd( object value  )
    {
      this.OnValidate( value );

      bool cancel = false;
      int index = m_count;

      this.OnInsert( ref index, value, ref cancel );

      if ( !cancel )
      {
        // Increases the internal array's size if necessary.
        if( m_count == m_array.Length )
        {
          this.EnsureCapacity( m_count + 1 );
        }

        // Adds the new element.
        m_array[ index ] = value;

        // Increments the count.
        m_count++;

        // Increments the internal version.
        m_version++;

        // If OnInsertComplete throws, Count is decremented and the slot at the new end is nulled
        // before rethrowing. The version still changes twice, so open enumerators fail.
        try
        {
          this.OnInsertComplete( index, value );
        }
        catch
        {
          m_count--;
          // Nulls the element.
          m_array[ m_count ] = null;

          // Increments the internal version.
          m_version++;

          throw;
        }

        // Returns the index of the new element.
        return index;
      }

      // The addition was cancelled by the OnInsert method.
      return -1;
    }

    /// <summary>
    /// The index is range-checked before validation, so a bad index reports the index error even
    /// when the value is also null.
    /// </summary>
    protected internal void InternalInsert( int index, object value )
    {
      if( ( index  < 0 ) || ( index > m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than or equal to Count." );
      }

      this.OnValidate( value );

      bool cancel = false;
      this.OnInsert( ref index, value, ref cancel );

      if ( !cancel )
      {
        // Increases the internal array's size if necessary.
        if( m_count == m_array.Length )
        {
          this.EnsureCapacity( m_count + 1 );
        }

        // Shifts the elements up if necessary.
        if( index < m_count )
        {
            System.Array.Copy( m_array, index, m_array, index + 1, m_count - index );
        }

        // Sets the new element.
        m_array[ index ] = value;

        // Increments the count.
        m_count++;

        // Increments the internal version.
        m_version++;

        // If OnInsertComplete throws, the shift is reversed and the last slot nulled, restoring
        // the previous order before rethrowing.
        try
        {
          this.OnInsertComplete( index, value );
        }
        catch
        {
          m_count--;
          if( index < m_count )
          {
              System.Array.Copy( m_array, index + 1, m_array, index, m_count - index );
          }

          m_array[ m_count ] = null;

          // Increments the internal version.
          m_version++;

          throw;
        }
      }
    }

    /// <summary>
    /// The item is read before the shift, so OnRemove and OnRemoveComplete both receive it. If
    /// OnRemoveComplete throws, the removal has already taken effect.
    /// </summary>
    protected internal void InternalRemoveAt( int index )
    {
      // Check index
      if( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      // Call OnRemove
      object item = m_array[ index ];
      bool cancel = false;
      this.OnRemove( index, item, ref cancel );

      if( !cancel )
      {
        // Decrements the count.
        m_count--;

        // Shifts the elements down.
        if( index < m_count )
        {
                System.Array.Copy( m_array, index + 1, m_array, index, m_count - index );
        }

        // Sets the last element to null.
        m_array[ m_count ] = null;

        // Increments the internal version.
        m_version++;

        // Call OnRemoveComplete
        this.OnRemoveComplete( index, item );
      }
    }

    /// <summary>
    /// Removes only the first occurrence found by Equals; a value that is not present is ignored,
    /// and a null value throws from OnValidate before the search.
    /// </summary>
    protected internal void InternalRemove( object value )
    {
      this.OnValidate( value );

      // Get value index
      int index = this.ListIndexOf( value );
      if( index != -1 )
      {
        this.InternalRemoveAt( index );
      }
    }

    /// <summary>
    /// OnClear can veto the clear. Otherwise the array is replaced by an empty one, so capacity
    /// also drops to zero, and OnRemove is not called for individual items.
    /// </summary>
    protected internal void InternalClear()
    {
      bool cancel = false;
      this.OnClear( ref cancel );

      if ( !cancel )
      {
        m_array = new Object[ 0 ];
        m_count = 0;

        // Increments the internal version.
        m_version++;

        this.OnClearComplete();
      }
    }

    /// <summary>
    /// If OnSetComplete throws, the old value is put back before rethrowing.
    /// </summary>
    protected internal void InternalSetItem( int index, object value )
    {
      if( ( index < 0 ) || ( index >= m_count ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      this.OnValidate( value );

      object oldValue = m_array[ index ];
      bool cancel = false;
      this.OnSet( index, oldValue, value, ref cancel );

      if ( !cancel )
      {
        // Sets the value.
        m_array[ index ] = value;

        // Increments the internal version.
        m_version++;

        try
        {
          this.OnSetComplete( index, oldValue, value );
        }
        catch
        {
          m_array[ index ] = oldValue;

          throw;
        }
      }
    }

    #endregion

	#region ICollection Implementation
	/// <summary>
	/// Copies only the Count live items. The length check takes GetUpperBound(0)+1 as the
	/// destination length. Example: with Count 3, a destination of length 5 and startIndex 3, 3
	/// &gt; 5-3, so it throws.
	/// </summary>
	public void CopyTo( Array array, int startIndex )
	{
		if ( m_count > array.GetUpperBound ( 0 ) + 1 - startIndex )
			throw ( new ArgumentException ( "Destination array is not long enough." ) );
	
		Array.Copy( m_array, 0, array, startIndex, m_count );
	}

	/// <summary>
	/// Reports the backing array's IsSynchronized value, which is false for an ordinary array.
	/// </summary>
	public bool IsSynchronized
	{
		get
		{
			return m_array.IsSynchronized;
		}
	}

	public int Count
	{
		get
		{
			return m_count;
		}
	}

	public object SyncRoot
	{
		get
		{
			 return m_syncRoot;
		}
	}
	#endregion ICollection

	#region IEnumerable implementation
	/// <summary>
	/// Only the non-generic enumerator exists, so items come out typed as object.
	/// </summary>
	IEnumerator IEnumerable.GetEnumerator()
	{
		return new Enumerator( this );
	}

	/// <summary>
	/// Fail-fast enumerator: it records the list version when created, and MoveNext throws
	/// InvalidOperationException once any change has bumped that version. Current re-reads the list
	/// through ListGetItem each time, so reading it before the first MoveNext or after the end
	/// fails the range check.
	/// </summary>
	private class Enumerator : IEnumerator
	{
	   private ListBase m_listBase;
		private int m_currentIndex;
		private int m_version;

		internal Enumerator( ListBase list )
		{
			m_listBase = list;
			m_currentIndex = -1;
			m_version = list.m_version;
		}

		public object Current
		{
			get { return m_listBase.ListGetItem( m_currentIndex ); }
		}

		public bool MoveNext()
		{
			if( m_version != m_listBase.m_version )
				throw new InvalidOperationException
					( "Collection was modified; enumeration operation may not execute." );

			m_currentIndex++;
        	if( m_currentIndex < m_listBase.m_count )
			{
				return true;
			}

			// Keeps the position at Count, so further MoveNext calls keep returning false instead
			// of moving past the end.
			m_currentIndex = m_listBase.m_count;
            
			return false;
		}

		/// <summary>
		/// Only the position is rewound; the stored version is kept, so a list changed since
		/// creation still fails on the next MoveNext.
		/// </summary>
		public void Reset()
		{
			m_currentIndex = -1;
		}
	}
    #endregion IEnumerable implementation

	#region Constructors

	/// <summary>
	/// Starts with zero capacity; the first add grows it to DefaultCapacity.
	/// </summary>
	protected ListBase()
    {
		m_array = new object[ 0 ];
    }

	/// <summary>
	/// Preallocates capacity only; Count stays 0.
	/// </summary>
	protected ListBase( int initialCapacity )
	{
		m_array = new object[ initialCapacity ];
	}

	/// <summary>
	/// Copies the template's items into an array sized to its Count, so the copy has no spare
	/// capacity. The items are shared references, not clones, and no validation or hooks run.
	/// </summary>
	protected ListBase( ListBase template )
		: this()
	{
		if ( template == null )
		{
			throw new ArgumentNullException("template");
		}

		m_count = template.m_count;
		if ( m_count != 0 )
		{
			m_array = new object[ m_count ];
			System.Array.Copy( template.m_array, 0, m_array, 0, m_count );
		}
		else
		{
			m_array = new object[ 0 ];
		}
	}

	#endregion

	#region Protected Methods

    /// <summary>
    /// Grows to DefaultCapacity when the array is empty, otherwise doubles it, and uses min when
    /// that is still too small. Examples: capacity 0 with min 1 gives 16; 16 with min 17 gives 32;
    /// 16 with min 40 gives 40 because 32 &lt; 40. Copying the old capacity's slots carries over
    /// every live item.
    /// </summary>
    protected void EnsureCapacity( int min )
    {
        int currentCapacity = m_array.Length;
        if ( currentCapacity >= min )
        {
            return;
        }

        int newCapacity = ( currentCapacity == 0 ) ?
            ListBase.DefaultCapacity : currentCapacity * 2;

        if ( newCapacity < min )
        {
            newCapacity = min;
        }

        // need to grow
        object [] newArray = new object[ newCapacity ];
        System.Array.Copy( m_array, 0, newArray, 0, currentCapacity );
        m_array = newArray;
    }

	#endregion

    #region Protected (virtual) Methods OnXXX

    /// <summary>
    /// The On* hooks run before storage changes and can set cancel to true to skip the change
    /// without an exception; the On*Complete hooks run after it. OnInsert receives the index by
    /// reference.
    /// </summary>
    protected virtual void OnInsert( ref int index, object value, ref bool cancel )
    {
    }

    protected virtual void OnInsertComplete( int index, object value )
    {
    }

    protected virtual void OnRemove( int index, object value, ref bool cancel )
    {
    }

    protected virtual void OnRemoveComplete( int index, object value )
    {
    }

    protected virtual void OnClear( ref bool cancel )
    {
    }

    protected virtual void OnClearComplete()
    {
    }

    protected virtual void OnSet( int index, object oldValue, object newValue, ref bool cancel )
    {
    }

    protected virtual void OnSetComplete( int index, object oldValue, object newValue )
    {
    }

    /// <summary>
    /// Default validation rejects null for add, insert, set and remove-by-value. Overrides that do
    /// not call base lose that check.
    /// </summary>
    protected virtual void OnValidate( Object value )
    {
        if( value == null )
        {
            throw new ArgumentNullException( "value" );
        }
    }

    #endregion
  }
}
