/*
 * Holds FtpItemInfo entries in a list whose IsReadOnly and IsFixedSize come from two fields, set
 * at construction or together by Freeze. The typed members forward to ListBase's guarded List*
 * methods. The OnValidate override makes every add, insert and set reject any value that is not an
 * FtpItemInfo.
 */
using System;
using Xceed.Utils.Collections;

namespace Xceed.Ftp
{
  public class FtpItemInfoList : ListBase
  {
    private bool m_fixedSize = false;
    private bool m_readOnly = false;

    #region Constructors

    internal FtpItemInfoList()
    {
    }

    internal FtpItemInfoList( bool fixedSize, bool readOnly )
    {
      this.m_fixedSize = fixedSize;
      this.m_readOnly = readOnly;
    }

    /// <summary>
    /// The items are added before the flags are set, because Add throws NotSupportedException on a
    /// list already marked fixed-size or read-only.
    /// </summary>
    internal FtpItemInfoList( FtpItemInfo [] values, bool fixedSize, bool readOnly )
    {
      this.AddRange( values );
      this.m_fixedSize = fixedSize;
      this.m_readOnly = readOnly;
    }

    /// <summary>
    /// The base constructor copies the template's items, but both flags keep their false defaults,
    /// so the copy is writable and can grow.
    /// </summary>
    internal FtpItemInfoList( FtpItemInfoList template )
      : base( template )
    {
    }

    #endregion

    public override bool IsFixedSize
    {
      get
      {
        return this.m_fixedSize;
      }
    }

    public override bool IsReadOnly
    {
      get
      {
        return this.m_readOnly;
      }
    }

    public bool Contains( FtpItemInfo value )
    {
      return this.ListContains( value );
    }

    public int IndexOf( FtpItemInfo value )
    {
      return this.ListIndexOf( value );
    }

    public FtpItemInfo this[ int index ]
    {
      get
      {
        return (FtpItemInfo)this.ListGetItem( index );
      }
      set
      {
        this.ListSetItem( index, value );
      }
    }

    public void RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    public void Insert( int index, FtpItemInfo value )
    {
      this.ListInsert( index, value );
    }

    public void Remove( FtpItemInfo value )
    {
      this.ListRemove( value );
    }

    /// <summary>
    /// A fixed-size list cannot shrink, so its slots are overwritten with FtpItemInfo.Empty through
    /// the indexer instead. On a non-empty list that is also read-only, that setter throws
    /// NotSupportedException at the first item.
    /// </summary>
    public void Clear()
    {
      if( this.IsFixedSize )
      {
        for ( int i = 0; i < this.Count; i++)
        {
          this[ i ] = FtpItemInfo.Empty;
        }

        return;
      }
      this.ListClear();
    }

    public int Add( FtpItemInfo value )
    {
      return this.ListAdd( value );
    }

    public void AddRange( FtpItemInfo[] values )
    {
      foreach( FtpItemInfo value in values )
      {
        this.Add( value );
      }
    }

    /// <summary>
    /// No member clears these flags again, so a frozen list stays frozen.
    /// </summary>
    internal void Freeze()
    {
      this.m_fixedSize = true;
      this.m_readOnly = true;
    }

    /// <summary>
    /// The base null check runs first, so null gives ArgumentNullException and a value of another
    /// type gives ArgumentException.
    /// </summary>
    protected override void OnValidate( object value )
    {
      base.OnValidate( value );
      if ( !( value is FtpItemInfo ) )
      {
        throw new ArgumentException( "Only FtpItemInfo types can be added to an FtpItemInfoList.", "value" );
      }
    }
  }
}
