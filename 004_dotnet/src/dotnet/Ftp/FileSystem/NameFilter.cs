using System;
using System.Collections;
using System.IO;
using Xceed.Utils.Files;

namespace Xceed.FileSystem
{
  // ********************************************************************
  /// <summary>
  /// 	Filters all FileSystemItems work according to their name.
  /// </summary>
  public class NameFilter : Filter
  {
    #region Members

    private string[] m_masks;
    private bool m_caseSensitive;

    // ********************************************************************

    #endregion Members

    #region Constructors

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the NameFilter class with the specified filter.
    /// </summary>
    /// <param name = "mask">The filter to be applied on the folder and its subfolder or the files that will be extracted.</param>
    public NameFilter( string mask )
      : this( mask, FilterScope.File )
    {
    }

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the NameFilter class with the specified filter.
    /// </summary>
    /// <param name = "mask">The filter to be applied on the folder and its subfolders, or the files that will be extracted.</param>
    /// <param name="scope">The filter scope for the specified filter.</param>
    public NameFilter( string mask, FilterScope scope )
      : base( scope )
    {
      if( mask == null )
      {
        throw new ArgumentNullException( "mask" );
      }

      // Only trailing whitespace is removed, so leading spaces stay part of the mask.
      mask = mask.TrimEnd();

      if( mask.Length == 0 )
      {
        throw new ArgumentException( "The mask is an empty string, or contains only whitespace.", "mask" );
      }

      // Only Path.DirectorySeparatorChar is checked, so which character counts as a path separator
      // depends on the platform.
      if( mask.IndexOf( Path.DirectorySeparatorChar ) != -1 )
      {
        throw new ArgumentException( "The mask contains a path.", "mask" );
      }

      // A leading '>' is stripped and makes every alternative case-sensitive. It is tested after
      // the trim, so " >x" is not recognized. For example, ">*.TXT|*.Log" gives the masks "*.TXT"
      // and "*.Log", both case-sensitive. Split keeps empty pieces, so "a||b" yields an empty
      // middle mask.
      if( mask.StartsWith( ">" ) )
      {
        m_caseSensitive = true;
        mask = mask.Remove( 0, 1 );
      }

      //Multiple filter format (i.e., *.txt|*.xls).
      m_masks = mask.Split( new char[] { '|' } );
    }

    #endregion Constructors

    #region Public Properties

    public IEnumerable Masks
    {
      get
      {
        return m_masks;
      }
    }

    public bool CaseSensitive
    {
      get
      {
        return m_caseSensitive;
      }
    }

    #endregion Public Properties

    #region Inherited Methods

    // ********************************************************************
    /// <summary>
    /// 	Verifies whether the item matches the filter or not.
    /// </summary>
    /// <param input="item">The FileSystemITem of the filter.</param>
    /// <returns>True or False depending upon the name of an item's matching the filter specified.</returns>
    public override bool IsItemMatching( FileSystemItem item )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );

      // A filter can also contain a multiple filter format (i.e., *.txt|*.xls)
      foreach( string value in this.Masks )
      {
        // Masks are tried in order, and the first one that matches returns true.
        if( FileMatching.MatchName( item.Name, value, this.CaseSensitive ) )
          return true;
      }

      return false;
    }

    #endregion Inherited Methods
  }
}
