using System;
using System.Collections;
using System.Text;
using System.IO;
using Xceed.FileSystem;

namespace Xceed.Ftp
{
	/// <summary>
	/// Allows to manipulate a folder on a remote FTP server the same way you would do with a local folder.
	/// </summary>
	///
	/// <remarks>
	/// <para>Refer to the Xceed.FileSystem namespace documentation for information on how to use this
	/// and other file system classes.</para>
	/// </remarks>
	public class FtpFolder : AbstractFolder
	{
		///<summary>
		///Returns the fully-qualified path to this resource, including the scheme and the host.
		///</summary>
		///<remarks>
		///The value is made of "ftp://", the host name (or the server address when no host name is known),
		///the port when it is not the default one, and the regular FullName of the folder.
		///</remarks>
		override public string HostedFullName
		{
			get
			{
				StringBuilder hostedFullName = new StringBuilder( "ftp://" );

				// When no host name is known, the server's IP address is used instead.
				if ( m_connection.HostName == null )
					hostedFullName.Append( m_connection.ServerAddress.Address.ToString() );
				else
					hostedFullName.Append( m_connection.HostName );

				if ( m_connection.Port != 21 )
				{
					hostedFullName.Append( ":" );
					hostedFullName.Append( m_connection.Port.ToString() );
				}

				hostedFullName.Append( this.FullName );

				return hostedFullName.ToString();
			}
		}

		///<summary>
		///The connection used by the FtpFolder object.
		///</summary>
		public FtpConnection Connection
		{
			get { return m_connection; }
		}

		///<summary>
		///Constructs a new instance of FtpFolder.
		///</summary>
		///<param name="connection">The FtpConnection that the FtpFolder object should use.</param>
		public FtpFolder( FtpConnection connection )
		{
			if ( connection == null )
				throw new ArgumentNullException( "connection" );

			m_connection = connection;

			// The folder starts as whatever folder the server reports as current on a freshly
			// acquired connection.
			m_workingFolder = GetStartingFolder();
			// The full name always ends with exactly one FolderSeparator, however many trailing
			// separators the server returned.
			m_fullName = m_workingFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator;

			m_name = Path.GetFileName( m_workingFolder );

			try
			{
				m_parentFolder = Path.GetDirectoryName( m_workingFolder );
			}
			catch ( PathTooLongException ex )
			{
				throw new FileSystemIOException( "The starting folder's full name is too long : " + m_workingFolder, null, ex );
			}
		}

		///<summary>
		///Constructs a new instance of FtpFolder.
		///</summary>
		///<param name="connection">The FtpConnection that the FtpFolder object should use.</param>
		///<param name="fullName">The folder that this FtpFolder instance will represent.</param>
		public FtpFolder( FtpConnection connection, string fullName )
		{
			if ( connection == null )
				throw new ArgumentNullException( "connection" );
			if ( fullName == null )
				throw new ArgumentNullException( "fullName" );

			m_connection = connection;
			// Server separators become local ones so the Path methods below can split the path.
			// For example, "pub/docs/" with '/' on the server and '\' locally becomes
			// FolderSeparator + "pub\docs" after trimming.
			fullName = fullName.Replace( connection.ServerFolderSeparator, Path.DirectorySeparatorChar );
			m_workingFolder = FolderSeparator + fullName.TrimStart( Path.DirectorySeparatorChar ).TrimEnd( Path.DirectorySeparatorChar );
			m_fullName = m_workingFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator;

			// An empty name is what DoIsRoot, DoParentFolder and DoRootFolder treat as the root
			// folder.
			m_name = Path.GetFileName( m_workingFolder );

			try
			{
				// Path.GetDirectoryName returns null for a root path, so the root's parent folder
				// may be null.
				m_parentFolder = Path.GetDirectoryName( m_workingFolder );
			}
			catch ( PathTooLongException ex )
			{
				throw new FileSystemIOException( "The starting folder's full name is too long : " + m_workingFolder, null, ex );
			}
		}

		// Parameters must start and end with a \

		internal FtpFolder( FtpConnection connection, string parentFolder, string name )
		{
			if ( connection == null )
				throw new ArgumentNullException( "connection" );
			if ( parentFolder == null )
				throw new ArgumentNullException( "parentFolder" );
			if ( name == null )
				throw new ArgumentNullException( "item" );
			// An empty name is reserved for the root, so a child folder must have one.
			if ( name.Length == 0 )
				throw new ArgumentException( "The folder name cannot be empty.", "name" );

			m_connection = connection;
			m_name = name;
			m_parentFolder = parentFolder;
			// The parent's trailing separators are trimmed first so exactly one separator joins
			// parent and name.
			m_workingFolder = m_parentFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator + m_name;
			m_fullName = m_workingFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator;
		}

		#region AbstractFolder Members

		/// <summary>
		/// Gets a value indicating if the attributes of the folder are known.
		/// </summary>
		protected override bool DoHasAttributes
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Gets or sets a bitwise combination of System.IO.FileAttributes values that represent the attributes of the current file.
		/// </summary>
		/// <remarks>
		/// <para>NOT SUPPORTED.</para>
		/// </remarks>
		protected override System.IO.FileAttributes DoAttributes
		{
			get
			{
				throw new FileSystemInternalException();
			}
			set
			{
				throw new FileSystemInternalException();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if the creation time for a file is known.
		/// </summary>
		protected override bool DoHasCreationDateTime
		{
			get
			{
				// This queries the server on every call. DateTime.MinValue is the value meaning
				// the time is unknown.
				return ( this.DoCreationDateTime != DateTime.MinValue );
			}
		}

		/// <summary>
		/// Gets or sets the creation time of the current file object.
		/// </summary>
		/// <remarks>
		/// <para>Setting the creation time is not supported by FtpFolder.</para>
		/// </remarks>
		protected override DateTime DoCreationDateTime
		{
			get
			{
				try
				{
					FtpItemInfo itemInfo = m_connection.GetItemInfo( m_parentFolder, m_name );

					if ( itemInfo == null )
						return DateTime.MinValue;

					return itemInfo.Created;
				}
				catch ( FtpIOException ex )
				{
					throw new FileSystemIOException( this, ex );
				}
				catch
				{
					return DateTime.MinValue;
				}
			}
			set
			{
				//Set Read-Only for the moment.
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if the last access time for a file is known.
		/// </summary>
		protected override bool DoHasLastAccessDateTime
		{
			get
			{
				// NOT SUPPORTED
				return false;
			}
		}

		/// <summary>
		/// Gets or sets the time the current file was last accessed.
		/// </summary>
		/// <remarks>
		/// <para>NOT SUPPORTED</para>
		/// </remarks>
		protected override DateTime DoLastAccessDateTime
		{
			get
			{
				throw new FileSystemInternalException();
			}
			set
			{
				throw new FileSystemInternalException();
			}
		}

		/// <summary>
		/// Gets or sets the time when the current file or directory was last written to.
		/// </summary>
		/// <remarks>
		/// <para>Setting the last write time is not supported by FtpFolder.</para>
		/// </remarks>
		protected override DateTime DoLastWriteDateTime
		{
			get
			{
				try
				{
					FtpItemInfo itemInfo = m_connection.GetItemInfo( m_parentFolder, m_name );
					if ( itemInfo == null )
						return DateTime.MinValue;

					if ( itemInfo.IsEmpty )
						throw new ItemIsRootFolderException( "The root FtpFolder does not expose information.", this );

					// When the server gives no last-write time, the item's general date is used
					// instead.
					return ( itemInfo.LastWrite != DateTime.MinValue ? itemInfo.LastWrite : itemInfo.DateTime );
				}
				catch ( FtpIOException ex )
				{
					throw new FileSystemIOException( this, ex );
				}
				catch
				{
					return DateTime.MinValue;
				}
			}
			set
			{
				//Set Read-Only for the moment.
			}
		}

		/// <summary>
		/// Gets a value indicating whether the referenced file exists.
		/// </summary>
		protected override bool DoExists
		{
			get
			{
				try
				{
					return m_connection.FolderExists( m_workingFolder );
				}
				catch ( FtpIOException ex )
				{
					throw new FileSystemIOException( this, ex );
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Gets the full path of the directory or file.
		/// </summary>
		protected override string DoFullName
		{
			get { return m_fullName; }
		}

		/// <summary>
		/// Gets or sets the name of the folder.
		/// </summary>
		///
		/// <remarks>
		/// <para>Rename the folder.</para>
		/// </remarks>
		protected override string DoName
		{
			get
			{
				return m_name;
			}
			set
			{
				try
				{
					FtpClient connection = null;
					// Only a folder that exists on the server is renamed there. Otherwise only the
					// local path changes, so the rename takes effect when the folder is later
					// created.
					if ( DoExists )
					{
						connection = m_connection.AcquireConnection( m_parentFolder );
					}

					try
					{
						if ( connection == null )
						{
							m_workingFolder = m_parentFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator + value;
						}
						else
						{
							// Rename the current folder and change it to the new name.
							connection.RenameFile( m_name, value );
							connection.ChangeCurrentFolder( value );
							m_workingFolder = connection.GetCurrentFolder();
						}

						m_name = value;
						m_fullName = m_workingFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator;
					}
					finally
					{
						m_connection.ReleaseConnection( connection );
						// The parent's cached listing is stale after the rename, so it is dropped
						// even when the rename throws.
						m_connection.DiscardFolderInfo( m_parentFolder );
					}
				}
				catch ( FtpIOException ex )
				{
					throw new FileSystemIOException( "An error occurred while renaming a folder.", this, ex );
				}
				catch ( Exception ex )
				{
					throw new FileSystemException( "An error occurred while renaming a folder.", this, ex );
				}
			}
		}

		/// <summary>
		/// Gets an instance of the parent directory.
		/// </summary>
		protected override AbstractFolder DoParentFolder
		{
			get
			{
				// The root has no parent folder.
				if ( m_name.Length == 0 )
					return null;
				else
					return new FtpFolder( m_connection, m_parentFolder );
			}
		}

		/// <summary>
		/// Gets the root folder of the path.
		/// </summary>
		protected override AbstractFolder DoRootFolder
		{
			get
			{
				if ( m_name.Length == 0 )
					return this;
				else
					return new FtpFolder( m_connection, FolderSeparator );
			}
		}

		/// <summary>
		/// Gets a value indicating whether this folder is a root directory.
		/// </summary>
		protected override bool DoIsRoot
		{
			get { return ( m_name.Length == 0 ); }
		}

		/// <summary>
		/// Gets the batch updateable.
		/// </summary>
		protected override IBatchUpdateable BatchUpdateable
		{
			get { return null; }
		}

		/// <summary>
		/// Check to see if it is provable that this file object is different from the target.
		/// </summary>
		///
		/// <returns>Returns false if it is probable that this file object is a different from the target to be compared.</returns>
		///
		/// <remarks>
		/// Use this method with caution.  Enough properties are tested to show significant differences, but
		/// a true result from this method does not imply certainty that the two objects are indeed same.
		/// </remarks>
		public override bool IsSameAs( FileSystemItem target )
		{
			FtpFolder targetFtpFolder = ( target as FtpFolder );

			if ( targetFtpFolder == null )
				return false;

			// Connections are compared by reference, so the same folder reached through two
			// FtpConnection objects is never considered the same.
			return ( ( targetFtpFolder.m_connection == this.m_connection )
				&& ( targetFtpFolder.FullName == m_fullName ) );
		}

		/// <summary>
		/// Gets a value indicating whether the specified path is rooted.
		/// </summary>
		/// <param name="path">A string representing a path to be verified.</param>
		/// <returns>Returns false if the specified path is a relative path.</returns>
		protected override bool IsPathRooted( string path )
		{
			return path.StartsWith( FolderSeparator );
		}
		#endregion

		#region AbstractFolderImpl Members

		/// <summary>
		/// Refreshes the folder.
		/// </summary>
		/// <param name="session">Session for events calling.</param>
		protected override void DoRefresh( FileSystemEventsSession session )
		{
		}

		/// <summary>
		///	Creates a folder in the FTP server.
		/// </summary>
		/// <param name="session">Session for events calling.</param>
		protected internal override void DoCreate( FileSystemEventsSession session )
		{
			try
			{
				// Acquire
				FtpClient connection = m_connection.AcquireConnection( m_parentFolder );
				try
				{
					connection.CreateFolder( m_name );
				}
				finally
				{
					//  Release
					m_connection.ReleaseConnection( connection );
					// Creating a child changes the parent's listing, so its cached info is
					// discarded whether or not the creation succeeded.
					m_connection.DiscardFolderInfo( m_parentFolder );
				}
			}
			catch ( FtpIOException ex )
			{
				throw new FileSystemIOException( "An error occurred while creating a folder.", this, ex );
			}
			catch ( Exception ex )
			{
				throw new FileSystemException( "An error occurred while creating a folder.", this, ex );
			}
		}

		/// <summary>
		///	Deletes a folder in the FTP server.
		/// </summary>
		/// <param name="session">Session for events calling.</param>
		protected internal override void DoDelete( FileSystemEventsSession session )
		{
			try
			{
				// Acquire
				FtpClient connection = m_connection.AcquireConnection( m_parentFolder );
				try
				{
					connection.DeleteFolder( m_name );
				}
				finally
				{
					// Release
					m_connection.ReleaseConnection( connection );
					// Same reason as in DoCreate: the parent's cached listing no longer matches
					// after a delete attempt.
					m_connection.DiscardFolderInfo( m_parentFolder );
				}
			}
			catch ( FtpIOException ex )
			{
				throw new FileSystemIOException( "An error occurred while deleting a folder.", this, ex );
			}
			catch ( Exception ex )
			{
				throw new FileSystemException( "An error occurred while deleting a folder.", this, ex );
			}
		}

		/// <summary>
		/// Returns the files and folders contained in this folder.
		/// </summary>
		/// <param name="session">Session for events calling.</param>
		/// <returns>A FileSystemItem array containing the files and folders contained in this folder.</returns>
		protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
		{
			ArrayList files = new ArrayList();

			try
			{
				FtpClient connection = m_connection.AcquireConnection( m_workingFolder );

				try
				{
					FtpItemInfoList itemInfoList = connection.GetFolderContents();
					// The fresh listing is stored for this folder, so later GetItemInfo calls on
					// its children can be answered from it.
					m_connection.UpdateFolderInfo( m_workingFolder, itemInfoList );

					foreach ( FtpItemInfo itemInfo in itemInfoList )
					{
						FtpItemType type = itemInfo.Type;

						// A link's kind is not listed, so the code probes it by changing into it.
						// Success means a folder, and the client is moved back to the working
						// folder so the next relative probe and name still resolve from here.
						// Failure means a file, and only a successful change needs undoing.
						if ( type == FtpItemType.Link )
						{
							// We check to see if the link type is a folder
							try
							{
								connection.ChangeCurrentFolder( itemInfo.Name );
								type = FtpItemType.Folder;
							}
							catch
							{
								type = FtpItemType.File;
							}
							if ( type == FtpItemType.Folder )
								connection.ChangeCurrentFolder( m_workingFolder );
						}
						else if ( type == FtpItemType.Unknown )
						{
							// Entries of unknown type are left out of the result entirely.
							continue;
						}

						if ( type == FtpItemType.File )
						{
							files.Add( new FtpFile( m_connection, m_workingFolder, itemInfo.Name ) );
						}
						else if ( ( itemInfo.Name != "." ) && ( itemInfo.Name != ".." ) )
						{
							files.Add( new FtpFolder( m_connection, m_workingFolder, itemInfo.Name ) );
						}
					}

					return (FileSystemItem[])files.ToArray( typeof( FileSystemItem ) );
				}
				finally
				{
					m_connection.ReleaseConnection( connection );
				}
			}
			catch ( FtpIOException ex )
			{
				throw new FileSystemIOException( "An error occurred while creating a folder.", this, ex );
			}
			catch ( Exception ex )
			{
				throw new FileSystemException( "An error occurred while creating a folder.", this, ex );
			}
		}

		/// <summary>
		/// Returns a file contained in this folder.
		/// </summary>
		/// <param name="session">Session for events calling.</param>
		/// <param name="fileName">The file name contained in this folder.</param>
		/// <returns>A AbstractFile instance.</returns>
		protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
		{
			// m_fullName already ends with a separator, so the name can be appended directly.
			return new FtpFile( m_connection, m_fullName + fileName );
		}

		/// <summary>
		/// Returns a folder contained in this folder.
		/// </summary>
		/// <param name="session">Session for events calling.</param>
		/// <param name="folderName">The folder name contained in this folder.</param>
		/// <returns>A AbstractFolder instance.</returns>
		protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
		{
			return new FtpFolder( m_connection, m_fullName + folderName );
		}
		#endregion

		//Private Methods.

		/// <summary>
		/// Returns the starting folder.
		/// </summary>
		/// <returns>A string representing the starting folder.</returns>
		private string GetStartingFolder()
		{
			try
			{
				FtpClient connection = m_connection.AcquireConnection();
				try
				{
					return connection.GetCurrentFolder();
				}
				finally
				{
					m_connection.ReleaseConnection( connection );
				}
			}
			catch ( FtpIOException ex )
			{
				throw new FileSystemIOException( "An error occurred while getting the starting folder.", this, ex );
			}
			catch ( Exception ex )
			{
				throw new FileSystemException( "An error occurred while getting the starting folder.", this, ex );
			}
		}

		//Private members
		private FtpConnection m_connection;

		/// <summary>
		/// In the fullName and child constructors this has no trailing separator, unless the path
		/// is the root.
		/// </summary>
		private string m_workingFolder;

		private string m_parentFolder;
		/// <summary>
		/// This always ends with FolderSeparator.
		/// </summary>
		private string m_fullName;
		/// <summary>
		/// This is empty only for the root folder.
		/// </summary>
		private string m_name;
	}
}
