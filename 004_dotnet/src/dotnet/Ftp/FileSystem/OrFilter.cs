using System;
using System.Collections;
using Xceed.Utils.Exceptions;

namespace Xceed.FileSystem
{
	// ********************************************************************
	/// <summary>
	/// 	Filters FileSystemItem objects by name, size or data.
	/// </summary>
	public class OrFilter : Filter
	{
		#region Private Members
		//To contain the added filters in an array.
		private Filter[] m_filters;

		// ********************************************************************

		#endregion Private Members

		#region Constructors

		// ********************************************************************
		/// <summary>
		/// 	Represents an or filter to be applied to an item and verify if it matches the filter or not.
		/// </summary>
		/// <param name="filters">An array of WhileScanning filters to be applied to an item.</param>
		public OrFilter( params object[] filters ) : base( FilterScope.All )
		{
			// Strings, FileAttributes and nested arrays are converted and flattened before the
			// count check below.
			m_filters = Filter.GetFiltersFromParams( filters );

			// Blank strings are dropped before counting. For example ("*.txt", "") gives one
			// filter and throws.
			if( m_filters.Length < 2 )
			{
                ThrowException.ThrowArgumentOutOfRangeException("filters", m_filters.Length, 
                  "An OrFilter requires at least two filters.");
			}
		}
		#endregion

		#region Internal/Protected Properties

		// ********************************************************************
		/// <summary>
		/// 	Sets or gets the scope of the filter.
		/// </summary>
		/// <value>The scope of the filter.</value>
		public override FilterScope Scope
		{
			get
			{
				// The union of the children's scopes. Because IsItemMatching uses it as the
				// applicable scope, every child with a nonzero scope takes part.
				FilterScope localScope = 0;

				foreach( Filter filter in m_filters )
				{
					localScope |= filter.Scope;
				}

				return localScope;
			}
			set
			{
				//apply same scope on each filters. 
				foreach( Filter filter in m_filters )
				{
					// Every child gets the same value, so reading Scope afterwards returns it.
					filter.Scope = value;
				}
			}
		}

		#endregion Internal/Protected Properties

		#region Public Properties

		// ********************************************************************
		/// <summary>
		/// 	To verify whether the item matches the filter or not.
		/// </summary>
		/// <param name="item">The FileSystemItem of the filter.</param>
		/// <returns>True or False after doing the verification.</returns>
		public override bool IsItemMatching( FileSystemItem item )
		{
            // The first child that accepts wins. Reject is returned only when none accepts and at
            // least one rejects. NotApplicable counts as a match.
            if (item == null)
                throw new ArgumentNullException("item");

			// file match the Or Filter if no filter rejected the item.
			return ( Filter.IsItemMatchingOne(item, Scope, m_filters ) != FilterResult.Reject );
		}

        // ********************************************************************
        /// <summary>
        /// 	Gets an enumerator on all the filters
        /// </summary>
        public IEnumerable Filters   
        {
            get
            {
                return m_filters;
            }   
        }
		#endregion Public Properties
	}
}
