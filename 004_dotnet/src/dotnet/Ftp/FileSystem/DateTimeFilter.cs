using System;

namespace Xceed.FileSystem
{
	// ********************************************************************
	/// <summary>
	/// 	Filter files and folders based on their DateTime.
	/// </summary>
	public class DateTimeFilter : Filter
	{
    /// <summary>
    /// This is a flags enum so several timestamps can be checked at once. All is 1|2|4 = 7.
    /// </summary>
    [Flags]
    public enum ApplicableDateTime
    {
      Creation = 1,
      LastWrite = 2,
      LastAccess = 4,
      All = Creation | LastWrite | LastAccess,
    }

    #region Members

    //When it falls within a range, a match.
    private DateTime m_minValue;
    private DateTime m_maxValue;
    private ApplicableDateTime m_applicableDateTimes;

    #endregion Members

    #region Constructor

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the DateTimeFilter class with the specified minimum and maximum limits of the range.
    /// </summary>
    /// <param name = "minValue">DateTime at which the folder or file's last write datetime meets the minimum for the allowable range in which the match will occur.</param>
    /// <param name = "maxValue">DateTime at which the folder or file's last write datetime meets the maximum for the allowable range in which the match will occur.</param>
    public DateTimeFilter( DateTime minValue, DateTime maxValue )
      : this( minValue, maxValue, ApplicableDateTime.LastWrite, FilterScope.File )
    {
    }

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the DateTimeFilter class with the specified date/time properties to evaluate in the filter and the respective minimum and maximum limits of the range.
    /// </summary>
    /// <param name = "minValue">DateTime at which the folder or file's last write datetime meets the minimum for the allowable range in which the match will occur.</param>
    /// <param name = "maxValue">DateTime at which the folder or file's last write datetime meets the maximum for the allowable range in which the match will occur.</param>
    /// <param name = "applicableDateTimes">Applicable DateTimes.</param>
    public DateTimeFilter( DateTime minValue, DateTime maxValue, ApplicableDateTime applicableDateTimes )
      : this( minValue, maxValue, applicableDateTimes, FilterScope.File )
    {
    }

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the DateTimeFilter class with the specified minimum and maximum limits of the range.
    /// </summary>
    /// <param name = "minValue">DateTime at which the folder or file's last write datetime meets the minimum for the allowable range in which the match will occur.</param>
    /// <param name = "maxValue">DateTime at which the folder or file's last write datetime meets the maximum for the allowable range in which the match will occur.</param>
    /// <param name = "scope">The scope of the date/time filter. Possible values are: Recurse, File and Folder.</param>
    public DateTimeFilter( DateTime minValue, DateTime maxValue, FilterScope scope )
      : this( minValue, maxValue, ApplicableDateTime.LastWrite, scope )
    {
    }

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the DateTimeFilter class with the specified date/time properties to evaluate in the filter and the respective minimum and maximum limits of the range.
    /// </summary>
    /// <param name = "minValue">DateTime at which the folder or file's last write datetime meets the minimum for the allowable range in which the match will occur.</param>
    /// <param name = "maxValue">DateTime at which the folder or file's last write datetime meets the maximum for the allowable range in which the match will occur.</param>
    /// <param name = "applicableDateTimes">Applicable DateTimes.</param>
    /// <param name = "scope">The scope of the date/time filter. Possible values are: Recurse, File and Folder.</param>
    public DateTimeFilter( DateTime minValue, DateTime maxValue, ApplicableDateTime applicableDateTimes, FilterScope scope )
      : base( scope )
    {
      // Nothing enforces minValue <= maxValue. When min is later than max, every item that has at
      // least one selected timestamp is rejected.
      m_minValue = minValue;
      m_maxValue = maxValue;
      m_applicableDateTimes = applicableDateTimes;
    }

    #endregion Constructor

    #region Public Properties

    // ********************************************************************
    /// <summary>
    /// 	DateTime at which the folder or file's last write datetime meets the minimum for the allowable range in which the match will occur.
    /// </summary>
    public DateTime MinDateTime
    {
      get
      {
        return m_minValue;
      }
    }

    // ********************************************************************
    /// <summary>
    /// 	DateTime at which the folder or file's last write datetime meets the maximum for the allowable range in which the match will occur.
    /// </summary>
    public DateTime MaxDateTime
    {
      get
      {
        return m_maxValue;
      }
    }

    // ********************************************************************
    /// <summary>
    /// 	Applicable DateTimes.
    /// </summary>
    public ApplicableDateTime ApplicableDateTimes
    {
      get
      {
        return m_applicableDateTimes;
      }
    }

    #endregion Public Properties

    #region Public Methods

    // ********************************************************************
    /// <summary>
    /// 	Verifies whether the DateTime of the item (i.e., file or folder) match the filter, i.e., each applicable datetime falls in the defined date range.
    /// </summary>
    /// <param name = "item">The FileSystemItem of the filter.</param>
    /// <returns>True or False based on whether the file or folder belongs in the defined date range.</returns>
    public override bool IsItemMatching( FileSystemItem item )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );

      // Each selected timestamp must lie within [min, max], and both ends are inclusive. The first
      // timestamp outside the range rejects the item. The order of the checks changes only which
      // test fails first, not the result.
      if( ( ApplicableDateTimes & ApplicableDateTime.Creation ) != 0 )
      {
        // DateTime.Compare looks only at ticks and ignores Kind. The bounds must therefore use the
        // same local or UTC basis as the item's timestamps.
        if( ( DateTime.Compare( item.CreationDateTime, m_minValue ) < 0 ) ||
          ( DateTime.Compare( item.CreationDateTime, m_maxValue ) > 0 ) )
          return false;
      }
      if( ( ApplicableDateTimes & ApplicableDateTime.LastAccess ) != 0 )
      {
        if( ( DateTime.Compare( item.LastAccessDateTime, m_minValue ) < 0 ) ||
          ( DateTime.Compare( item.LastAccessDateTime, m_maxValue ) > 0 ) )
          return false;
      }
      if( ( ApplicableDateTimes & ApplicableDateTime.LastWrite ) != 0 )
      {
        if( ( DateTime.Compare( item.LastWriteDateTime, m_minValue ) < 0 ) ||
          ( DateTime.Compare( item.LastWriteDateTime, m_maxValue ) > 0 ) )
          return false;
      }

      // Reached when every selected timestamp passed. It is also reached when no flag is set, so a
      // filter with ApplicableDateTimes of 0 matches every item.
      return true;
    }

    #endregion Public Methods
  }
}
