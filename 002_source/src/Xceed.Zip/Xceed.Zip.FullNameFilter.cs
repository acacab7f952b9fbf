/*
 * Decides whether a file system item matches one absolute full name, for use wherever a Filter is
 * accepted. The constructor trims trailing whitespace, strips a leading ">" to turn on
 * case-sensitive matching, and rejects any name that Path.GetFullPath would change. IsItemMatching
 * lets items outside the filter's scope pass and compares the rest by full name.
 */
using System;
using System.IO;
using Xceed.FileSystem;

namespace Xceed.Zip
{
	internal class FullNameFilter : Filter
	{
		#region Members
		private string m_fullName;
		private bool m_caseSensitive;
		#endregion Members

		#region Public properties

		public string FullName
		{
			get
			{
				return m_fullName;
			}
		}

		public bool CaseSensitive
		{
			get
			{
				return m_caseSensitive;
			}
		}

		#endregion

		#region fullName filtering members

		public override bool IsItemMatching( FileSystemItem item )
		{
			if( item == null )
				throw new ArgumentNullException( "item" );

			// Items outside the scope always pass, so this filter only narrows the kind of item it
			// targets (files by default).
			if( !( IsItemInScope( item ) ) )
				return true;

			if( String.Compare( item.FullName, this.FullName, !this.CaseSensitive ) == 0 )
				return true;

			return false;
		}
		#endregion fullName filtering members

		public FullNameFilter( string fullName )
			: this( fullName, FilterScope.File )
		{
		}

		public FullNameFilter( string fullName, FilterScope scope )
			: base( scope )
		{
			if( fullName == null )
				throw new ArgumentNullException( "fullName" );

			fullName = fullName.TrimEnd();

			if( fullName.Length == 0 )
				throw new ArgumentException( "The full name is an empty string, or contains only whitespace.", "fullName" );

			// A leading ">" selects exact-case comparison; for example ">C:\Data\a.txt" is stored
			// as "C:\Data\a.txt" and matched case-sensitively.
			if( fullName.StartsWith( ">" ) == true )
			{
				m_caseSensitive = true;
				fullName = fullName.Remove( 0, 1 );
			}

			try
			{
				// A relative name such as "a.txt" resolves against the current directory, so it
				// differs from its own result and is rejected, as is any name that normalization
				// changes.
				if( Path.GetFullPath( fullName ) != fullName )
					throw new ArgumentException( "The full name cannot be a relative path.", "fullName" );
			}
			catch( PathTooLongException exception )
			{
				throw new FileSystemIOException( "The item's full name is too long : " + fullName, (FileSystemItem)null, exception );
			}

			m_fullName = fullName;
		}
	}
}
