using System;
using System.IO;

namespace Xceed.FileSystem
{
  // ********************************************************************
  /// <summary>
  /// 	Filters the files and folders based on their attribute.
  /// </summary>
  public class AttributeFilter : Filter
  {
    //To contain the file attribute.
    private FileAttributes m_attributes = new FileAttributes();

    #region Constructors

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the AttributeFilter class with the specified FileAttributes.
    /// </summary>
    /// <param name = "attributes">FileAttributes of the files or folders.</param>
    public AttributeFilter( FileAttributes attributes )
      : this( attributes, FilterScope.File )
    {
    }

    // ********************************************************************
    /// <summary>
    /// 	Initializes a new instance of the AttributeFilter class for the specified FileAttribute and the scope of the filter.
    /// </summary>
    /// <param name = "attributes">FileAttributes of the files or folders.</param>
    /// <param name = "scope">FilterScope to assign to this filter.</param>
    public AttributeFilter( FileAttributes attributes, FilterScope scope )
      : base( scope )
    {
      // The constructor without a scope passes FilterScope.File, so folders are out of scope
      // unless a scope is given.
      m_attributes = attributes;
    }

    #endregion Constructors

    #region Public Properties

    // ********************************************************************
    /// <summary>
    /// 	The value to which the attributes of the items are compared to see if they match the filter.
    /// </summary>
    public FileAttributes Attributes
    {
      get
      {
        return m_attributes;
      }
    }

    #endregion Public Properties

    #region Public Methods

    // ********************************************************************
    /// <summary>
    /// 	Verifies whether the attributes of the item (i.e., file or folder) match the filter.
    /// </summary>
    /// <param name = "item">The FileSystemItem of the filter.</param>
    /// <returns>True or False after doing the verification.</returns>
    /// <remarks>The item matches when it has at least one of the attributes specified in the filter.</remarks>
    public override bool IsItemMatching( FileSystemItem item )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );

      // Any shared flag is enough to match. For example, a filter of Hidden|ReadOnly matches a
      // file that is only ReadOnly. A filter whose attributes value is 0 never matches any item.
      return ( ( item.Attributes & this.Attributes ) != 0 );
    }

    #endregion Public Methods
  }
}
