using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Collections.Generic;

namespace Xceed.FileSystem
{
	[SuppressMessage( "Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses" )]
	public abstract class AbstractFile : FileSystemItem
	{
		#region constructor

		protected AbstractFile()
		{
		}
		#endregion constructor

		#region DefaultReadFileShare const field

		/// <summary>
		/// Readers opened with the defaults let others read the file but not write to it.
		/// </summary>
		public const FileShare DefaultReadFileShare = FileShare.Read;

		#endregion

		#region DefaultWriteFileShare const field

		/// <summary>
		/// Writers opened with the defaults lock out every other opener.
		/// </summary>
		public const FileShare DefaultWriteFileShare = FileShare.None;

		#endregion

		#region DoSize abstract property

		protected abstract long DoSize
		{
			get;
		}
		#endregion DoSize abstract property

		#region DoOpenRead abstract method

		protected abstract Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions );

		#endregion DoOpenRead abstract method

		#region DoOpenWrite abstract method

		protected abstract Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions );

		#endregion DoOpenWrite abstract method

		#region Size public property

		public long Size
		{
			get
			{
				try
				{
					return this.DoSize;
				}
				catch( Exception exception )
				{
					// When PrepareException returns true, the original exception is rethrown with
					// its stack trace. Otherwise the exception it left in the ref variable is
					// thrown instead.
					if( FileSystemItem.PrepareException( this, ref exception ) )
					{
						throw;
					}
					throw exception;
				}
			}
		}
		#endregion Size public property

		#region DefaultStreamBufferSize static public property
		/// <summary>
		/// Gets or sets the size, in bytes, of the internal stream buffer.
		/// </summary>
		/// <value>
		/// The default buffer size is 65536 bytes.
		/// </value>
		/// <exception cref="System.ArgumentException">
		/// Value cannot be equal to zero or have a negative value.
		/// </exception>
		/// <remarks>
		/// This public static property allows to change the default value that will be used when copying the content of files.
		/// </remarks>
		public static int DefaultStreamBufferSize
		{
			get
			{
				return AbstractFile.mg_defaultStreamBufferSize;
			}

			// The value is static and shared by every file and thread. It takes effect on the next
			// copy, and only through GetStreamBufferSize when that is not overridden.
			set
			{
				// Zero is rejected for the same reason as an empty copy buffer: Read would return
				// 0 and the copy would end at once.
				if( value <= 0 )
				{
					throw new ArgumentException( "Buffer size value cannot be <= 0" );
				}

				AbstractFile.mg_defaultStreamBufferSize = value;
			}
		}

		private static int mg_defaultStreamBufferSize = 65536;

		#endregion DefaultStreamBufferSize static public property

		#region OpenRead public method

		public Stream OpenRead()
		{
			// With no events, FileSystemEvents.Empty and a null userData are used.
			return this.OpenRead( FileSystemEvents.Empty, null, AbstractFile.DefaultReadFileShare );
		}

		public Stream OpenRead( FileShare share )
		{
			return this.OpenRead( FileSystemEvents.Empty, null, share );
		}

		public Stream OpenRead( FileSystemEvents events, object userData )
		{
			return this.OpenRead( events, userData, AbstractFile.DefaultReadFileShare );
		}

		public Stream OpenRead( FileSystemEvents events, object userData, FileShare share )
		{
			return this.OpenRead( events, userData, share, FileOptions.None );
		}

		public Stream OpenRead( FileSystemEvents events, object userData, FileShare share, FileOptions fileOptions )
		{
			if( events == null )
			{
				throw new ArgumentNullException( "events" );
			}

			try
			{
				// The item is set as the session's current item before the open, so events raised
				// during DoOpenRead refer to this file.
				FileSystemEventsSession session = events.CreateSession( this, userData );
				session.CurrentItem = this;
				return this.DoOpenRead( session, share, fileOptions );
			}
			catch( Exception exception )
			{
				if( FileSystemItem.PrepareException( this, ref exception ) )
				{
					throw;
				}
				throw exception;
			}
		}
		#endregion OpenRead public method

		#region OpenWrite public method

		/// <overloads>
		/// This method is an overloaded method. Click a method name below to view information about that method.
		/// </overloads>
		public Stream OpenWrite( bool overwrite )
		{
			return this.OpenWrite( FileSystemEvents.Empty, null, overwrite, AbstractFile.DefaultWriteFileShare );
		}

		public Stream OpenWrite( bool overwrite, FileShare share )
		{
			return this.OpenWrite( FileSystemEvents.Empty, null, overwrite, share );
		}

		public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite )
		{
			return this.OpenWrite( events, userData, overwrite, AbstractFile.DefaultWriteFileShare );
		}

		public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, FileShare share )
		{
			return this.OpenWrite( events, userData, overwrite, share, FileOptions.None );
		}

		public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, FileShare share, FileOptions fileOptions )
		{
			if( events == null )
			{
				throw new ArgumentNullException( "events" );
			}

			try
			{
				FileSystemEventsSession session = events.CreateSession( this, userData );
				session.CurrentItem = this;
				return this.DoOpenWrite( session, overwrite, share, fileOptions );
			}
			catch( Exception exception )
			{
				if( FileSystemItem.PrepareException( this, ref exception ) )
				{
					throw;
				}
				throw exception;
			}
		}
		#endregion OpenWrite public method

		#region CreateWrite public method

		/// <overloads>
		/// This method is an overloaded method. Click a method name below to view information about that method.
		/// </overloads>
		public Stream CreateWrite()
		{
			return this.CreateWrite( FileSystemEvents.Empty, null, AbstractFile.DefaultWriteFileShare );
		}

		public Stream CreateWrite( FileShare share )
		{
			return this.CreateWrite( FileSystemEvents.Empty, null, share );
		}

		public Stream CreateWrite( FileSystemEvents events, object userData )
		{
			return this.CreateWrite( events, userData, AbstractFile.DefaultWriteFileShare );
		}

		public Stream CreateWrite( FileSystemEvents events, object userData, FileShare share )
		{
			return this.CreateWrite( events, userData, share, FileOptions.None );
		}

		public Stream CreateWrite( FileSystemEvents events, object userData, FileShare share, FileOptions fileOptions )
		{
			if( events == null )
			{
				throw new ArgumentNullException( "events" );
			}

			try
			{
				FileSystemEventsSession session = events.CreateSession( this, userData );

				using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
				{
					// A null source and destination register the operation before the target file
					// is known to the session.
					session.OnNewItemToProcess( null, null );

					AbstractFolder parentFolder = this.ParentFolder;
					// A missing parent folder is created before the file, so DoCreateWrite has a
					// place to create it.
					if( !parentFolder.Exists )
					{
						parentFolder.BuildAndListCreate( session );
					}

					// Announced after the parent folder exists and before the file itself is
					// created.
					session.OnProcessingNewItem( this, null, false );
					try
					{
						return this.DoCreateWrite( session, share, fileOptions );
					}
					finally
					{
						// Runs even when a stream is returned, so completion is signalled once the
						// stream is open, before any data is written to it.
						session.OnCompletion();
					}
				}

			}
			catch( Exception exception )
			{
				if( FileSystemItem.PrepareException( this, ref exception ) )
				{
					throw;
				}
				throw exception;
			}
		}
		#endregion CreateWrite public method

		#region CopyTo public overloaded method

		/// <overloads>
		/// This method is an overloaded method. Click a method name below to view information about that method.
		/// </overloads>
		public FileSystemItem CopyTo( AbstractFile destinationFile, bool replaceIfExists )
		{
			return this.CopyTo( FileSystemEvents.Empty, null, destinationFile, replaceIfExists );
		}

		public FileSystemItem CopyTo( FileSystemEvents events, object userData, AbstractFile destinationFile, bool replaceIfExists )
		{
			if( destinationFile == null )
			{
				throw new ArgumentNullException( "destinationFile" );
			}

			if( events == null )
			{
				throw new ArgumentNullException( "events" );
			}

			FileSystemEventsSession session = events.CreateSession( this, userData );

			try
			{
				// Only the destination is batch-updated, because a copy leaves the source
				// unchanged.
				using( new AutoBatchUpdate( destinationFile.BatchUpdateable, events, userData ) )
				{
					session.OnNewItemToProcess( this, destinationFile );
					return this.ListCopyTo( session, replaceIfExists );
				}
			}
			catch( Exception exception )
			{
				if( FileSystemItem.PrepareException( this, ref exception ) )
				{
					throw;
				}
				throw exception;
			}
		}
		#endregion CopyTo public overloaded method

		#region MoveTo public overloaded method

		/// <overloads>
		/// This method is an overloaded method. Click a method name below to view information about that method.
		/// </overloads>
		public FileSystemItem MoveTo( AbstractFile destinationFile, bool replaceIfExists )
		{
			return this.MoveTo( FileSystemEvents.Empty, null, destinationFile, replaceIfExists );
		}

		public FileSystemItem MoveTo( FileSystemEvents events, object userData, AbstractFile destinationFile, bool replaceIfExists )
		{
			if( destinationFile == null )
			{
				throw new ArgumentNullException( "destinationFile" );
			}

			if( events == null )
			{
				throw new ArgumentNullException( "events" );
			}

			try
			{
				FileSystemEventsSession session = events.CreateSession( this, userData );

				// The source and destination are both batch-updated for the whole move. The using
				// blocks dispose them in reverse order: the destination first, then the source.
				using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
				using( new AutoBatchUpdate( destinationFile.BatchUpdateable, events, userData ) )
				{
					session.OnNewItemToProcess( this, destinationFile );
					return this.ListMoveTo( session, replaceIfExists );
				}
			}
			catch( Exception exception )
			{
				if( FileSystemItem.PrepareException( this, ref exception ) )
				{
					throw;
				}
				throw exception;
			}
		}
		#endregion MoveTo public overloaded method

		#region DoCopyTo protected method

		protected override void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles )
		{
			this.ValidateDoCopyToContext( destination, replaceExistingFiles );

			AbstractFile destinationFile = (AbstractFile)destination;

			// Apply the properties to the destination file first to allow for a possible "read-only" to be set before
			// writing the content of the source file.
			session.Events.BeginSubOperation();
			try
			{
				destinationFile.ApplyPropertiesFrom( session.Events, session.UserData, this );
			}
			finally
			{
				session.Events.EndSubOperation();
			}

			bool isNewFileCreated = false;
			try
			{
				FileShare fileShare = this.GetAutomaticReadFileShare();
				// The source is opened for a single front-to-back pass, matching the sequential
				// read loop below.
				using( Stream streamIn = this.OpenRead( session.Events, session.UserData, fileShare, FileOptions.SequentialScan ) )
				{
					Stream streamOut = null;

					session.Events.BeginSubOperation();
					try
					{
						fileShare = destinationFile.GetAutomaticWriteFileShare();

						// Existing destinations are opened with overwrite. New ones are created,
						// and that is recorded so a failed copy can remove them.
						if( destinationFile.Exists )
						{
							streamOut = destinationFile.OpenWrite( session.Events, session.UserData, true, fileShare );
						}
						else
						{
							streamOut = destinationFile.CreateWrite( session.Events, session.UserData, fileShare );
							isNewFileCreated = true;
						}
					}

					finally
					{
						session.Events.EndSubOperation();
					}

					try
					{
						// The size must be greater than zero. A zero-length buffer makes Read
						// return 0 right away, so the loop would end having copied nothing.
						int length = destinationFile.GetStreamBufferSize( session, streamIn, streamOut, destinationFile );
						byte[] buffer = new byte[ length ];

						int readCount = 0;
						while( true )
						{
							// Each chunk is reported only once the next read returns data. Reads
							// of 65536, 65536 and 100 bytes report 65536 twice; the final 100
							// bytes are never reported by this loop.
							int newReadCount = streamIn.Read( buffer, 0, buffer.Length );
							if( newReadCount <= 0 )
								break;

							// readCount was initialized to 0. OnBytesProcessed() will be called only after the first
							// read operation and before the last.
							if( readCount > 0 )
							{
								session.OnBytesProcessed( readCount );
							}

							readCount = newReadCount;

							streamOut.Write( buffer, 0, newReadCount );
						}
					}
					catch( IOException exception )
					{
						// I/O failures during the transfer are wrapped with this file as the item.
						// Any other exception passes through unchanged.
						throw new FileSystemIOException( "An I/O exception occurred while copying the data from the item to its destination.", this, exception );
					}
					finally
					{
						// streamOut is always assigned here: if OpenWrite or CreateWrite had
						// thrown, this try would never be entered.
						streamOut.Close();
					}
				}
			}
			catch
			{
				// Only a file created by this call is deleted on failure. An existing destination
				// that was opened for overwrite is left in place.
				if( isNewFileCreated )
				{
					// The show must go on
					try
					{
						destinationFile.Delete();
					}
					catch
					{
					}
				}
				// Rethrows the original failure even if the cleanup delete also failed.
				throw;
			}

			session.Events.BeginSubOperation();

			try
			{
				// Properties are applied again after the content is written, so values that
				// writing may change, such as the last write time, come from the source.
				this.ApplyPropertiesTo( session.Events, session.UserData, destinationFile );
			}
			finally
			{
				session.Events.EndSubOperation();
			}
		}
		#endregion DoCopyTo protected method

		#region DoCreateWrite protected virtual method

		protected virtual Stream DoCreateWrite( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
		{
			// CreateWrite never replaces an existing item; OpenWrite is the way to overwrite one.
			if( this.Exists )
				throw new ItemAlreadyExistsException( this );

			session.Events.BeginSubOperation();
			try
			{
				this.DoCreate( session );
				// The file exists once DoCreate returns, so it is opened with overwrite set.
				return this.DoOpenWrite( session, true, share, fileOptions );
			}
			finally
			{
				session.Events.EndSubOperation();
			}
		}
		#endregion DoCreateWrite protected virtual method

		#region BuildList protected method

		protected internal override void BuildList( FileSystemEventsSession session, FileSystemItem destination, bool forward, bool recursive, bool includeFolders, Filter[] filters )
		{
			// This is a file, so the parameters 'recursive' and 'includeFolders' are not used.

			AbstractFolder destinationFolder = destination as AbstractFolder;
			// A folder destination is turned into the file of the same name inside that folder.
			if( destinationFolder != null )
			{
				destination = destinationFolder.GetFile( this.Name );
			}

			// Items that fail any filter are never queued, so the session gets no entry for them.
			if( Filter.IsItemMatchingAll( this, filters ) )
			{
				session.OnNewItemToProcess( this, destination );
			}
		}

		#endregion

		#region GetStreamBufferSize protected virtual method

		/// <summary>
		/// Gets the size, in bytes, of the stream buffer used when performing copy from a specific file/stream to a specific file/stream.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="sourceStream"></param>
		/// <param name="destinationStream"></param>
		/// <param name="destinationFile"></param>
		/// <returns></returns>
		/// <remarks>
		/// This protected virtual method allows to change the size of the stream buffer according to the types and/or the sizes of the source and destination files.
		/// However, the value takes effect only for the current copy operation.
		/// </remarks>
		protected virtual int GetStreamBufferSize( FileSystemEventsSession session, Stream sourceStream, Stream destinationStream, FileSystemItem destinationFile )
		{
			// Overrides must return a positive size. byte[] throws on a negative length, and zero
			// copies nothing.
			return AbstractFile.DefaultStreamBufferSize;
		}
		#endregion GetStreamBufferSize protected virtual method

		#region GetAutomaticReadFileShare protected method
		/// <summary>
		/// Gets the mode in which the source file will be opened when performing copy from this source file to a destination file.
		/// </summary>
		/// <returns>
		/// By default, this method returns FileShare.Read.
		/// </returns>
		/// <remarks>
		/// This protected virtual method allows to change the automatic mode in which the source file will be opened to write its content 
		/// in a destination file.
		/// </remarks>
		protected virtual FileShare GetAutomaticReadFileShare()
		{
			return FileShare.Read;
		}
		#endregion GetAutomaticReadFileShare protected method

		#region GetAutomaticWriteFileShare protected method
		/// <summary>
		/// Gets the mode in which the destination file will be opened when performing copy from a source file to this destination file.
		/// </summary>
		/// <returns>
		/// By default, this method returns FileShare.None.
		/// </returns>
		/// <remarks>
		/// This protected virtual method allows to change the automatic mode in which the destination file will be opened to write the content 
		/// of a source file.
		/// </remarks>
		protected virtual FileShare GetAutomaticWriteFileShare()
		{
			return FileShare.None;
		}

		#endregion GetAutomaticWriteFileShare protected method

		#region internal methods

		#region ValidateDoCopyToContext protected method

		protected void ValidateDoCopyToContext( FileSystemItem destination, bool replaceExistingFiles )
		{
			// The source must exist before anything is opened or created at the destination.
			if( !this.Exists )
				throw new ItemDoesNotExistException( this );

			// Checked before the destination's state, so copying a file onto itself is refused
			// even when replacing is allowed.
			if( this.IsSameAs( destination ) )
				throw new FileSystemNotSupportedException( "Cannot copy a file onto itself.", this );

			if( destination.Exists )
			{
				if( !replaceExistingFiles )
				{
					throw new ItemAlreadyExistsException( destination );
				}

				// A read-only destination is refused only when it would be replaced; a missing
				// destination is never checked.
				if( ( destination.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
				{
					throw new ItemIsReadOnlyException( destination );
				}
			}
		}

		#endregion ValidateDoCopyToContext protected method

		#endregion internal methods
	}
}
