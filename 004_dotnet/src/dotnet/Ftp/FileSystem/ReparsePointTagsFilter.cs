/*
 * Matches disk files and folders by their reparse point tags: the tags of the item are masked with
 * Mask, and the item matches when the masked value equals ExpectedResult. Items without the
 * ReparsePoint attribute, and items that are not DiskFile or DiskFolder, are treated as having no
 * tags.
 */
using System;
using System.IO;

namespace Xceed.FileSystem
{
  public class ReparsePointTagsFilter : Filter
  {
    #region public constructors

    /// <summary>
    /// Matches items whose tags lack the name surrogate bit: tags of None mask to None, which
    /// equals the expected None.
    /// </summary>
    public ReparsePointTagsFilter()
      : this( ReparsePointTags.ReparseTagNameSurrogate, ReparsePointTags.None, DefaultScope )
    {
    }

    public ReparsePointTagsFilter( FilterScope scope )
      : this( ReparsePointTags.ReparseTagNameSurrogate, ReparsePointTags.None, scope )
    {
    }

    /// <summary>
    /// Expected equals mask, so an item matches only when every bit of the mask is present in its
    /// tags.
    /// </summary>
    public ReparsePointTagsFilter( ReparsePointTags reparsePointTagMask )
      : this( reparsePointTagMask, reparsePointTagMask, DefaultScope )
    {
    }

    public ReparsePointTagsFilter( ReparsePointTags reparsePointTagMask, ReparsePointTags expectedResult )
      : this( reparsePointTagMask, expectedResult, DefaultScope )
    {
    }

    public ReparsePointTagsFilter( ReparsePointTags reparsePointTagMask, ReparsePointTags expectedResult, FilterScope scope )
      : base( scope )
    {
      m_mask = reparsePointTagMask;
      m_expectedResult = expectedResult;
    }

    #endregion

    #region public properties

    public ReparsePointTags Mask
    {
      get
      {
        return m_mask;
      }
      set
      {
        m_mask = value;
      }
    }

    public ReparsePointTags ExpectedResult
    {
      get
      {
        return m_expectedResult;
      }
      set
      {
        m_expectedResult = value;
      }
    }

    #endregion

    #region public methods

    public override bool IsItemMatching( FileSystemItem item )
    {
      ReparsePointTags reparsePointTags = this.ObtainReparsePointTags( item );

      return this.ApplyReparsePointTagMask( reparsePointTags );
    }

    #endregion

    #region internal methods

    protected virtual ReparsePointTags ObtainReparsePointTags( FileSystemItem item )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );

      DiskFile file;
      DiskFolder folder;

      // The attribute check comes first, so tags are read only for items flagged as reparse
      // points.
      FileAttributes attributes = item.Attributes;

      ReparsePointTags reparsePointTags = ReparsePointTags.None;

      if( ( attributes & System.IO.FileAttributes.ReparsePoint ) != 0 )
      {
        if( ( file = item as DiskFile ) != null )
        {
          reparsePointTags = file.ReparsePointTags;
        }
        else if( ( folder = item as DiskFolder ) != null )
        {
          reparsePointTags = folder.ReparsePointTags;
        }
      }

      return reparsePointTags;
    }

    protected virtual bool ApplyReparsePointTagMask( ReparsePointTags reparsePointTags )
    {
      ReparsePointTags maskedTags = reparsePointTags & m_mask;

      // Example: with mask and expected both ReparseTagNameSurrogate, tags of None mask to None
      // and do not match.
      return (bool)( maskedTags == m_expectedResult );
    }

    #endregion

    #region private methods 

    /// <summary>
    /// Constructors without a scope read this field when they run, so changing it affects only
    /// filters created afterwards.
    /// </summary>
    public static FilterScope DefaultScope = FilterScope.File | FilterScope.Folder | FilterScope.Recurse;

    private ReparsePointTags m_mask;
    private ReparsePointTags m_expectedResult;

    #endregion
  }
}
