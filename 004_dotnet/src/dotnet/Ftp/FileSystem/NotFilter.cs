using System;
using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{
	// ********************************************************************
	/// <summary>
	/// 	Applies a "not" to the result of the filter. 
	/// </summary>      
	public class NotFilter : Filter
	{
		#region constructors
		
		// ********************************************************************
		/// <summary>
		///		Initializes a new instance of the NotFilter class with the specified filter.
		/// </summary>
		/// <param name="filter">The aspect on which to perform the filtering operation.</param>
		public NotFilter( object filter ) : base( FilterScope.All )
		{
			// The argument is checked for null before conversion, so a null argument gives
			// ArgumentNullException rather than the unrecognized-type error.
			if ( filter == null )
			{
				throw new ArgumentNullException( "filter" );
			}

			// The length is checked before flattening. Single objects and one-element arrays pass
			// this check.
			if ( ( filter is Array ) && ( ( Array )filter ).Length != 1 )
			{
				throw new ArgumentException( "A NotFilter must be created with only one filter.", "filter" );
			}

			// Only the first converted filter is kept.
			Filter[] filters = Filter.GetFiltersFromParams( filter );
			m_filter = filters[ 0 ];
		}

		// ********************************************************************
		/// <summary>
		///		Initializes a new instance of the NotFilter class with the specified filter.
		/// </summary>
		/// <param name="filter">The aspect on which to perform the filter (i.e., exclusion).</param>
		public NotFilter( Filter filter ) : this( ( object )filter )
		{
		}

		#endregion constructor

		#region Public Properties

		/// <summary>
		/// Scope reads and writes the wrapped filter, so the FilterScope.All given to the base
		/// constructor is never read. The wrapped instance is held by reference, so setting Scope
		/// here changes it wherever else it is used.
		/// </summary>
		public override FilterScope Scope
		{
			get
			{
				return m_filter.Scope;
			}
			set
			{
				m_filter.Scope = value;
			}
		}

		public Filter Filter
		{
			get
			{
				return m_filter;
			}
		}

		#endregion

		#region Other

		// ********************************************************************
		/// <Summary>
		///		Verifies whether the item matches the filter or not.
		/// </Summary>
		/// <param input="item">The FileSystemItem of the filter.</param>
		/// <returns>Returns the opposite of the result of the wrapped filter.</returns>
		public override bool IsItemMatching( FileSystemItem item )
		{
			if ( item == null )
				throw new ArgumentNullException( "item" );

			// This inverts only the plain match. Scope is applied by callers through Scope, which
			// belongs to the wrapped filter.
			return !m_filter.IsItemMatching( item );
		}
		#endregion

		#region private fields

		private Filter m_filter;

		#endregion
	}
}
