using System;
using System.Text;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Ftp
{
	/// <summary>
	/// Allows to manipulate a file on a remote server as if it was on your local disk.
	/// </summary>
	///
	/// <remarks>
	/// <para>Use OpenRead/OpenWrite to read/write the contents of the file into/from a stream.</para>
	///
	/// <para>Refer to the Xceed.FileSystem namespace documentation for information on how to use this
	/// and other file system classes.</para>
	/// </remarks>
	public class FtpFile : AbstractFile
	{
		///<summary>
		///Returns the fully-qualified path to this resource, including the scheme and the host.
		///</summary>
		///<remarks>
		///The value is made of "ftp://", the host name (or the server address when no host name is known),
		///the port when it is not the default one, and the regular FullName of the file.
		///</remarks>
		override public string HostedFullName
		{
			get
			{
				StringBuilder hostedFullName = new StringBuilder( "ftp://" );

				// Falls back to the server address when the connection has no host name.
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
		///The connection used by the FtpFile object.
		///</summary>
		public FtpConnection Connection
		{
			get { return m_connection; }
		}

		///<summary>
		///Constructs a new instance of FtpFile.
		///</summary>
		///<param name="connection">The FtpConnection that the FtpFile object should use.</param>
		///<param name="fullName">The complete path of the remote file to represent.</param>
		public FtpFile( FtpConnection connection, string fullName )
		{
			if ( connection == null )
				throw new ArgumentNullException( "connection" );
			if ( fullName == null )
				throw new ArgumentNullException( "fullName" );
			if ( fullName.Length == 0 )
				throw new ArgumentException( "Invalid filename.", "fullName" );

			m_connection = connection;
			// Server separators become local directory separators so Path can split the name.
			// Stored names are rebuilt with FolderSeparator.
			fullName = fullName.Replace( connection.ServerFolderSeparator, Path.DirectorySeparatorChar );

			m_name = Path.GetFileName( fullName );

			// A path ending in a separator, such as "dir/", has no file name and is rejected.
			if ( m_name.Length == 0 )
				throw new ArgumentException( "Invalid filename.", "fullName" );

			// Any number of leading separators collapses to exactly one FolderSeparator.
			m_fullName = FolderSeparator + fullName.TrimStart( Path.DirectorySeparatorChar );

			try
			{
				// The parent gets one leading separator and no trailing one, so a file at the root
				// gets FolderSeparator alone.
				m_parentFolder = FolderSeparator + Path.GetDirectoryName( m_fullName ).TrimStart( Path.DirectorySeparatorChar ).TrimEnd( Path.DirectorySeparatorChar );
			}
			catch ( PathTooLongException ex )
			{
				// An overlong path is reported as an invalid fullName argument.
				Xceed.Utils.Exceptions.ThrowException.ThrowArgumentException( "The file name is invalid.", "fullName", ex );
			}
		}

		internal FtpFile( FtpConnection connection, string parentFolder, string name )
		{
			if ( connection == null )
				throw new ArgumentNullException( "connection" );
			if ( parentFolder == null )
				throw new ArgumentNullException( "parentFolder" );
			if ( name == null )
				throw new ArgumentNullException( "name" );

			m_connection = connection;
			m_parentFolder = FolderSeparator + parentFolder.TrimStart( Path.DirectorySeparatorChar ).TrimEnd( Path.DirectorySeparatorChar );
			m_name = name;

			// TrimEnd avoids a doubled separator when the parent is the root.
			m_fullName = m_parentFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator + m_name;
		}

		///<summary>
		///The representation type to use to move the file.
		///</summary>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		///<returns>A Stream that allows moving the content of the file.</returns>
		public Stream OpenRead( RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			// The type is held only for the duration of the base call, where DoOpenRead reads it.
			// The finally block restores Unknown, so later opens fall back to the connection
			// default.
			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenRead();
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		///<summary>
		///The representation type to use to move the file and the share associated with that Stream.
		///</summary>
		///<param name="share">The share access to associate with the resulting Stream.</param>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		///<returns>A Stream that allows moving the content of the file.</returns>
		public Stream OpenRead( FileShare share, RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenRead( share );
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		///<summary>
		///The representation type to use to move the file and the FileSystemEvents object that will monitor the operation.
		///</summary>
		///<param name="events">The events object to associate with the operation.</param>
		///<param name="userData">The user data object to associate with the operation.</param>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		public Stream OpenRead( FileSystemEvents events, object userData, RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenRead( events, userData );
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		///<summary>
		///The representation type to use to move the file, the share to associate with the resulting Stream object and
		///the FileSystemEvents object that will monitor the operation.
		///</summary>
		///<param name="events">The events object to associate with the operation.</param>
		///<param name="userData">The user data object to associate with the operation.</param>
		///<param name="share">The share access to associate with the resulting Stream.</param>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		public Stream OpenRead( FileSystemEvents events, object userData, FileShare share, RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenRead( events, userData, share );
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		///<summary>
		///The representation type to use to move the file and the overwrite behavior.
		///</summary>
		///<param name="overwrite">Set to true to specify that if the file already exists, its contents must be overwritten.</param>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		///<returns>A Stream that allows moving the content of the file.</returns>
		public Stream OpenWrite( bool overwrite, RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			// Same pattern for writing: OpenWriteAlways reads the type while the base call runs.
			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenWrite( overwrite );
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		///<summary>
		///The representation type to use to move the file, the share to associate with the resulting Stream object and
		///the overwrite behavior.
		///</summary>
		///<param name="overwrite">Set to true to specify that if the file already exists, its contents must be overwritten.</param>
		///<param name="share">The share access to associate with the resulting Stream.</param>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		///<returns>A Stream that allows moving the content of the file.</returns>
		public Stream OpenWrite( bool overwrite, FileShare share, RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenWrite( overwrite, share );
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		///<summary>
		///The representation type to use to move the file, the FileSystemEvents object that will monitor the operation and the overwrite behavior.
		///</summary>
		///<param name="events">The events object to associate with the operation.</param>
		///<param name="userData">The user data object to associate with the operation.</param>
		///<param name="overwrite">Set to true to specify that if the file already exists, its contents must be overwritten.</param>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenWrite( events, userData, overwrite );
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		///<summary>
		///The representation type to use to move the file, the share to associate with the resulting Stream object,
		///the FileSystemEvents object that will monitor the operation and the overwrite behavior.
		///</summary>
		///<param name="events">The events object to associate with the operation.</param>
		///<param name="userData">The user data object to associate with the operation.</param>
		///<param name="overwrite">Set to true to specify that if the file already exists, its contents must be overwritten.</param>
		///<param name="share">The share access to associate with the resulting Stream.</param>
		///<param name="representationType">Must be a valid member of the RepresentationType enum.</param>
		public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, FileShare share, RepresentationType representationType )
		{
			if ( !Enum.IsDefined( typeof( RepresentationType ), representationType ) )
				throw new ArgumentException( "Unknown representation type.", "representationType" );

			m_activeRepresentationType = representationType;
			try
			{
				return base.OpenWrite( events, userData, overwrite, share );
			}
			finally
			{
				m_activeRepresentationType = RepresentationType.Unknown;
			}
		}

		#region AbstractFile Members

		/// <summary>
		/// Gets a value indicating if the attributes of the file are known.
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
				// Known only when the item info supplies a creation time. MinValue stands for
				// unknown.
				return ( this.DoCreationDateTime != DateTime.MinValue );
			}
		}

		/// <summary>
		/// Gets or sets the creation time of the current file object.
		/// </summary>
		/// <remarks>
		/// <para>Setting the creation time is not supported by FtpFile.</para>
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
				//set Read-Only for the moment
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
		/// <para>Setting the last write time is not supported by FtpFile.</para>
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

					// Falls back to the listing's DateTime when no separate last-write time is
					// available.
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
				//set Read-Only for the moment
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
					// The file exists only if the parent folder's item info has an entry for it.
					// Errors other than FTP I/O report false.
					return ( m_connection.GetItemInfo( m_parentFolder, m_name ) != null );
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
		/// Gets or sets the name of the file.
		/// </summary>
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
					// The rename happens on the server only if the file exists. Otherwise only the
					// local name changes, so a later create uses the new name.
					if ( DoExists )
					{
						connection = m_connection.AcquireConnection( m_parentFolder );
					}

					try
					{
						if ( connection != null )
							connection.RenameFile( m_name, value );

						m_name = value;
						m_fullName = m_parentFolder.TrimEnd( Path.DirectorySeparatorChar ) + FolderSeparator + m_name;
					}
					finally
					{
						if ( connection != null )
							m_connection.ReleaseConnection( connection );
						// Folder info is discarded even when the rename fails, since the server
						// state may have changed.
						m_connection.DiscardFolderInfo( m_parentFolder );
					}
				}
				catch ( FtpIOException ex )
				{
					throw new FileSystemIOException( "An error occurred while renaming a file.", this, ex );
				}
				catch ( Exception ex )
				{
					throw new FileSystemException( "An error occurred while renaming a file.", this, ex );
				}
			}
		}

		/// <summary>
		/// Gets the size, in bytes, of the current file.
		/// </summary>
		protected override long DoSize
		{
			get
			{
				try
				{
					FtpItemInfo itemInfo = m_connection.GetItemInfo( m_parentFolder, m_name );

					// A missing file throws ItemDoesNotExistException, which the next catch
					// rethrows unwrapped. Other non-FTP errors yield -1.
					if ( itemInfo == null )
						throw new ItemDoesNotExistException( "This FtpFile does not exist.", this );

					return itemInfo.Size;
				}
				catch ( ItemDoesNotExistException )
				{
					throw;
				}
				catch ( FtpIOException ex )
				{
					throw new FileSystemIOException( this, ex );
				}
				catch
				{
					return -1;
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
				// A new FtpFolder is built on every call. No parent object is cached.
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
				FtpFolder folder = new FtpFolder( m_connection, m_parentFolder );
				return folder.RootFolder;
			}
		}

		/// <summary>
		/// Gets the batch updateable.
		/// </summary>
		protected override IBatchUpdateable BatchUpdateable
		{
			get { return null; }
		}

		/// <summary>
		/// Check to see if it is provable that this file object is a different file object from the target.
		/// </summary>
		///
		/// <returns>Returns false if it is probable that this file object is a different file object from the target to be compared.</returns>
		///
		/// <remarks>
		/// Use this method with caution.  Enough properties are tested to show significant differences, but
		/// a true result from this method does not imply certainty that the two objects are indeed the same.
		/// </remarks>
		public override bool IsSameAs( FileSystemItem target )
		{
			FtpFile targetFtpFile = ( target as FtpFile );

			if ( targetFtpFile == null )
				return false;

			// Equal only on the same connection object and an exact, case-sensitive match of the
			// full name.
			return ( ( targetFtpFile.m_connection == this.m_connection )
				&& ( targetFtpFile.FullName == m_fullName ) );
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

		protected override void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles )
		{
			// Tries a server-to-server FXP copy first. Falls back to the base streaming copy when
			// the destination is not an FtpFile or FXP is not usable.
			if ( TryFxpCopyTo( session, destination as FtpFile, replaceExistingFiles ) )
				return;

			base.DoCopyTo( session, destination, replaceExistingFiles );
		}

		private bool TryFxpCopyTo( FileSystemEventsSession session, FtpFile target, bool replaceExistingFiles )
		{
			if ( target == null )
				return false;

			// TryFxpCopyTo is only reached when 'this' is an FtpFile.
			FtpFile source = this;
			FtpConnection sourceConnection = source.Connection;
			FtpConnection targetConnection = target.Connection;

			FxpTransferPolicy sourcePolicy = sourceConnection.FxpTransferPolicy;
			FxpTransferPolicy targetPolicy = targetConnection.FxpTransferPolicy;

			// Both sides must opt in: the source must accept outgoing transfers and the target
			// incoming ones.
			bool fxpPolicyAllows = (
				( ( sourcePolicy & FxpTransferPolicy.AcceptOutgoingTransfers ) == FxpTransferPolicy.AcceptOutgoingTransfers ) &&
				( ( targetPolicy & FxpTransferPolicy.AcceptIncomingTransfers ) == FxpTransferPolicy.AcceptIncomingTransfers ) );

			if ( !fxpPolicyAllows )
				return false;

			// This will validate the input parameters, including the case where the target file already exists
			// and replaceExistingFiles is false. This will allow base.DoCopyTo to perform that validation as a
			// fallback. (By design, AbstractFile.CopyTo does not ensure that the target folder exists.)
			base.ValidateDoCopyToContext( target, replaceExistingFiles );

			// Check the source and target sessions for any circumstance that will prevent an FXP transfer.
			Exception fxpTransferException = FtpClient.CreateFxpCopyContextException(
				sourceConnection.DataChannelProtection,
				targetConnection.DataChannelProtection,
				sourceConnection.DefaultRepresentationType,
				targetConnection.DefaultRepresentationType,
				sourceConnection.TransferMode,
				targetConnection.TransferMode );

			// A non-null exception only means FXP cannot be used. It is not thrown, and the copy
			// falls back to streaming.
			bool fxpIsPossible = ( fxpTransferException == null );

			if ( fxpIsPossible )
			{
				// This is an FXP transfer.

				FtpClient sourceClient = sourceConnection.AcquireConnection( m_parentFolder );
				FtpClient targetClient = targetConnection.AcquireConnection( target.m_parentFolder );

				// The size is read before the transfer so the final progress report matches the
				// source length.
				long bytesToProcess = this.Size;

				try
				{
					// AbstractFile does not call DoBytesProcessed with zero when this is an FTP copy,
					// so we'll do it now to start the process.
					session.OnBytesProcessed( 0 );

					FtpClient.FxpCopy( sourceClient, this.Name, targetClient, target.Name );

					session.OnBytesProcessed( bytesToProcess );
				}
				catch ( Exception ex )
				{
					// Once FXP has started, any failure is wrapped in FtpException. There is no
					// fallback to streaming at that point.
					throw new FtpException( "FXP transfer did not succeed. Please verify your server configuration or disable FXP transfer through the FxpTransferPolicy property", ex );
				}
				finally
				{
					sourceConnection.ReleaseConnection( sourceClient );
					targetConnection.ReleaseConnection( targetClient );
					// The target listing changed, so its cached folder info is dropped.
					targetConnection.DiscardFolderInfo( target.m_parentFolder );
				}

				// For consistency with AbstractFile.DoCopyTo, we should raise the preserve events during an
				// FXP transfer between AbstractFiles. We can't reuse AbstractFile.DoCopyTo because it would
				// attempt to open up two FTP streams.
				//
				// Because we are bypassing AbstractFile.DoCopyTo, we must call the sub-operation events here.
				// AbstractFile normally calls these within AbstractFolder.DoCopyToFile, but we are going to
				// grab target.DoPropertyApply from its public alter-ego, AbstractFile.ApplyPropertiesTo, below.
				session.Events.BeginSubOperation();
				try
				{
					this.ApplyPropertiesTo( session.Events, session.UserData, target );
				}
				finally
				{
					session.Events.EndSubOperation();
				}
			}

			return fxpIsPossible;
		}

		/// <summary>
		/// Gets a Stream to write to this file, creating the file if it doesn't exist.
		/// </summary>
		/// <param name="overwrite">Indicates if the file, if already existing, should be overwritten. If false, an exception is thrown.</param>
		/// <param name="share">One of the FileShare values that determines how this file will be shared with other processes.</param>
		/// <returns>A stream on this file.</returns>
		private Stream OpenWriteAlways( bool overwrite, FileShare share )
		{
			FtpClient connection = null;
			try
			{
				connection = m_connection.AcquireConnection( m_parentFolder );
				// Unknown means no explicit type was passed to an OpenWrite overload, so the
				// connection default applies.
				if ( m_activeRepresentationType == RepresentationType.Unknown )
				{
					connection.RepresentationType = m_connection.DefaultRepresentationType;
				}
				else
				{
					connection.RepresentationType = m_activeRepresentationType;
				}

				Stream writeStream = connection.GetUploadStream( m_name, !overwrite );
				// On success the client stays acquired and travels with the stream as user data.
				// OnWriteStreamClosed releases it when the stream closes.
				NotifyStream ns = new NotifyStream( writeStream, connection );
				ns.ClosingStream += new ClosingStreamEventHandler( OnWriteStreamClosed );

				return ns;
			}
			catch ( FtpIOException ex )
			{
				// On failure no stream owns the client, so it is released here. Release errors are
				// swallowed so the original error is the one reported.
				if ( connection != null )
				{
					try
					{
						m_connection.ReleaseConnection( connection );
					}
					catch
					{
					}
				}

				throw new FileSystemIOException( "An error occurred while opening a file for writing.", this, ex );
			}
			catch ( Exception ex )
			{
				if ( connection != null )
				{
					try
					{
						m_connection.ReleaseConnection( connection );
					}
					catch
					{
					}
				}

				throw new FileSystemException( "An error occurred while opening a file for writing.", this, ex );
			}
			finally
			{
				// Folder info is discarded on every path, success or failure.
				m_connection.DiscardFolderInfo( m_parentFolder );
			}
		}
		#endregion

		#region AbstractFileImpl Members

		/// <summary>
		/// Refreshes the properties of the FtpFile.
		/// </summary>
		/// <param name="session">FilesystemEventsSession used for events raising.</param>
		protected override void DoRefresh( FileSystemEventsSession session )
		{
		}

		/// <summary>
		/// Creates a file on the FTP server.
		/// </summary>
		/// <param name="session">FilesystemEventsSession used for events raising.</param>
		protected internal override void DoCreate( FileSystemEventsSession session )
		{
			try
			{
				// Acquire
				FtpClient connection = m_connection.AcquireConnection( m_parentFolder );
				try
				{
					// Sending an empty stream creates a zero-byte file.
					using ( MemoryStream stream = new MemoryStream() )
					{
						connection.SendFile( stream, m_name );
					}
				}
				finally
				{
					m_connection.ReleaseConnection( connection );
					m_connection.DiscardFolderInfo( m_parentFolder );
				}
			}
			catch ( FtpIOException ex )
			{
				throw new FileSystemIOException( "An error occurred while creating a file.", this, ex );
			}
			catch ( Exception ex )
			{
				throw new FileSystemException( "An error occurred while creating a file.", this, ex );
			}
		}

		/// <summary>
		/// Deletes the file from the FTP server.
		/// </summary>
		/// <param name="session">FilesystemEventsSession used for events raising.</param>
		protected internal override void DoDelete( FileSystemEventsSession session )
		{
			try
			{
				// Acquire
				FtpClient connection = m_connection.AcquireConnection( m_parentFolder );
				try
				{
					connection.DeleteFile( m_name );
				}
				finally
				{
					m_connection.ReleaseConnection( connection );
					m_connection.DiscardFolderInfo( m_parentFolder );
				}
			}
			catch ( FtpIOException ex )
			{
				throw new FileSystemIOException( "An error occurred while deleting a file.", this, ex );
			}
			catch ( Exception ex )
			{
				throw new FileSystemException( "An error occurred while deleting a file.", this, ex );
			}
		}

		/// <summary>
		/// Gets a stream on this file in read mode.
		/// </summary>
		/// <param name="session">FilesystemEventsSession used for events raising.</param>
		/// <param name="share">One of the FileShare values that determines how this file will be shared with other processes.</param>
		/// <param name="fileOptions">A combination of values of the System.IO.FileOptions enumeration.</param>
		/// <returns>A stream on this file in read mode</returns>
		protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
		{
			RepresentationType currentRepresentationType = m_connection.DefaultRepresentationType;
			if ( m_activeRepresentationType != RepresentationType.Unknown )
			{
				currentRepresentationType = m_activeRepresentationType;
			}

			// The representation type is fixed when the stream is opened.
			return new FtpStream( m_connection, currentRepresentationType, m_parentFolder, m_name, this );
		}

		/// <summary>
		/// Gets a Stream to write to this file, which must already exist.
		/// </summary>
		/// <param name="session">FilesystemEventsSession used for events raising.</param>
		/// <param name="overwrite">Indicates if the file, if already existing, should be overwritten. If false, an exception is thrown.</param>
		/// <param name="share">One of the FileShare values that determines how this file will be shared with other processes.</param>
		/// <param name="fileOptions">A combination of values of the System.IO.FileOptions enumeration.</param>
		/// <returns>A stream on this file in write mode.</returns>
		protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
		{
			// Requires an existing file. DoCreateWrite skips this check and always overwrites.
			if ( !this.Exists )
				throw new ItemDoesNotExistException( this );

			return OpenWriteAlways( overwrite, share );
		}

		/// <summary>
		/// Creates the file if it doesn't exist or get a Stream to write to this file.
		/// </summary>
		/// <param name="session">FilesystemEventsSession used for events calling.</param>
		/// <param name="share">One of the FileShare values that determines how this file will be shared with other processes.</param>
		/// <param name="fileOptions">A combination of values of the System.IO.FileOptions enumeration.</param>
		/// <returns>A stream on this file.</returns>
		protected override Stream DoCreateWrite( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
		{
			return OpenWriteAlways( true, share );
		}

		/// <summary>
		/// Releases the connection used by a write stream when that stream is closed.
		/// </summary>
		/// <param name="sender">Object that sends the event.</param>
		/// <param name="e">NotifyStreamArgs that contains the event data.</param>
		private void OnWriteStreamClosed( object sender, NotifyStreamArgs e )
		{
			NotifyStream ns = sender as NotifyStream;
			// Unsubscribes so the handler runs once per stream and the stream stops referencing
			// this file.
			ns.ClosingStream -= new ClosingStreamEventHandler( OnWriteStreamClosed );

			// This is the FtpClient that OpenWriteAlways passed to the NotifyStream.
			FtpClient connection = e.UserData as FtpClient;

			// The upload changed the folder contents, so cached folder info is dropped.
			m_connection.DiscardFolderInfo( m_parentFolder );

			//back to normal doing
			m_activeRepresentationType = RepresentationType.Unknown;

			// Release
			if ( connection != null )
			{
				try
				{
					m_connection.ReleaseConnection( connection );
				}
				catch
				{
				}
			}
		}
		#endregion

		// Private members.
		private FtpConnection m_connection;

		/// <summary>
		/// Begins with FolderSeparator and has no trailing separator, except the root, which is the
		/// separator alone.
		/// </summary>
		private string m_parentFolder;

		private string m_fullName;
		private string m_name;

		/// <summary>
		/// Unknown outside an OpenRead or OpenWrite overload call, meaning the connection's default
		/// type is used.
		/// </summary>
		private RepresentationType m_activeRepresentationType = RepresentationType.Unknown;
	}
}
