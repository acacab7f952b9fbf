using System;

namespace Xceed.FileSystem
{
	// ********************************************************************
	/// <summary>
	/// 	Filters the files and folders based on the size specified.
	/// </summary>
	public class SizeFilter : Filter
	{
		#region Members
		//When it falls within a range, a match.
		private long m_minSize;
		private long m_maxSize;
		#endregion Members

		#region Constructor
		// ********************************************************************
		/// <summary>
		/// 	Initializes a new instance of the SizeFilter class with the specified minimum and maximum size limits of the range.
		/// </summary>
		/// <param name="minSize">The minimum size of the file for the range.</param>
		/// <param name="maxSize">The maximum size of the file for the range.</param>
		public SizeFilter( long minSize, long maxSize ) : base(FilterScope.File )
		{
			// Both bounds are inclusive, and nothing enforces minSize <= maxSize. For example, 10
			// and 20 accept sizes 10 through 20.
			m_minSize = minSize;
			m_maxSize = maxSize;
		}
		#endregion Constructor

		#region Public Properties

		// ********************************************************************
		/// <summary>
		/// 	Minimum size of the file for the range.
		/// </summary>
		public long MinSize
		{
			get
			{
				return m_minSize;
			}
		}
		// ********************************************************************
		/// <summary>
		/// 	Maximum size of the file for the range.
		/// </summary>
		public long MaxSize
		{
			get
			{
				return m_maxSize;
			}
		}

		#endregion Public Properties

		#region Public Methods

		// ********************************************************************
		/// <summary>
		/// 	Verifies whether the size of the item (i.e., file or folder) match the filter.
		/// </summary>
		/// <param name="item">The FileSystemItem of the filter.</param>
		/// <returns>True or False based on the size of the file or folder.</returns>
		public override bool IsItemMatching( FileSystemItem item )
		{
			if ( item == null )
				throw new ArgumentNullException( "item" );

			// The item is cast to AbstractFile, so an item of any other type throws
			// InvalidCastException. The default File scope keeps folders out in the scope-checking
			// callers.
			return ( ( ( AbstractFile )item ).Size >= this.MinSize &&
			  ( ( AbstractFile )item ).Size <= this.MaxSize );
		}
		#endregion Public Methods
	}
}
