using System;
using Xceed.Utils.Exceptions;

namespace Xceed.Ftp
{
  /// <summary>
  /// This structure contains information about an item on an FTP-server.
  /// </summary>
  public class FtpItemInfo
  {
    private FtpItemType m_type;
    private System.String m_name = String.Empty;
    /// <summary>
    /// Null means DateTime was never set, so the getter falls back to LastWrite.
    /// </summary>
    private DateTime? m_dateTime = null;
    private DateTime m_lastWriteDateTime = DateTime.MinValue;
    private DateTime m_createdDateTime = DateTime.MinValue;
    /// <summary>
    /// -1 means the size is unknown, and it is the lowest value the setter accepts.
    /// </summary>
    private System.Int64 m_size = -1;
    private bool m_empty = false;
    /// <summary>
    /// Shared sentinel, and the only instance whose IsEmpty is true.
    /// </summary>
    private static FtpItemInfo mg_empty = new FtpItemInfo( true /*empty*/ );

    #region Constructors

    /// <summary>
    /// The FtpItemInfo constructor. Creates a new FtpItemInfo object and initializes
    /// all structure variables to default values.
    /// </summary>
    internal protected FtpItemInfo()
    {
    }

    // Constructor for the static "empty" instance.
    private FtpItemInfo( bool empty )
    {
      // Guards the sentinel constructor so it cannot build an ordinary item.
      if ( empty == false )
        throw new ArgumentException( "This constructor can only be passed a \"true\" value." );

      this.m_empty = true;
    }

    #endregion

    #region Public Properties

    ///<summary>
    /// The name of the item.
    ///</summary>
    public System.String Name
    {
      get
      {
        return this.m_name;
      }
      set
      {
        if ( value == null )
          throw new ArgumentNullException( "Name" );

        this.m_name = value;
      }
    }

    ///<summary>
    /// The last write DateTime of the item.
    ///</summary>
    public DateTime LastWrite
    {
      get
      {
        return this.m_lastWriteDateTime;
      }
      set
      {
        this.m_lastWriteDateTime = value;
      }
    }

    ///<summary>
    /// The created DateTime of the item.
    ///</summary>
    public DateTime Created
    {
      get
      {
        return this.m_createdDateTime;
      }
      set
      {
        this.m_createdDateTime = value;
      }
    }

    ///<summary>
    /// Either the LastWrite or Created DateTime property.
    ///</summary>
    public DateTime DateTime
    {
      get
      {
        if ( !this.m_dateTime.HasValue )
          return this.m_lastWriteDateTime;
        else
          return this.m_dateTime.Value;
      }
      set
      {
        this.m_dateTime = value;
      }
    }

    ///<summary>
    /// This item's size. If the type is Folder, then this value should be ignored.
    ///</summary>
    public long Size
    {
      get
      {
        return this.m_size;
      }
      set
      {
        if ( value < -1 )
          ThrowException.ThrowArgumentOutOfRangeException( "Size", value, "The size cannot be less than -1." );

        this.m_size = value;
      }
    }

    ///<summary>
    /// The type of the item in the directory listing. File, folder, partial folder, etc.
    ///</summary>
    public FtpItemType Type
    {
      get
      {
        return this.m_type;
      }
      set
      {
        // Rejects numeric values cast into FtpItemType that are not defined members.
        if ( !Enum.IsDefined( typeof( FtpItemType ), value ) )
          throw new ArgumentException( "The item type is invalid.", "Type" );

        this.m_type = value;
      }
    }

    public static FtpItemInfo Empty
    {
      get
      {
        return mg_empty;
      }
    }

    public bool IsEmpty
    {
      get
      {
        return this.m_empty;
      }
    }

    #endregion
  }
}
