/*
 * Uploads local files matching a mask, optionally walking subfolders and recreating them on the
 * server, by growing its own command queue as it runs. The queue starts with one current-folder
 * command. When its reply first arrives, OnCommandCompleted splits the mask and MatchLocalFiles
 * appends a send sequence for each file and, for each subfolder, create, change, marker and nested
 * commands. A stack of remote folders, filled by current-folder replies, lets marker commands
 * change back to the parent and drop it once a level is done. Failures go to the
 * MultipleFileTransferError event, whose Abort, Ignore or Retry answer decides how the queue
 * continues, and one shared status object feeds the FileTransferStatus event.
 */
using System;
using Xceed.FileSystem;

namespace Xceed.Ftp.Engine
{
	internal class SendMultipleFilesFtpCommandSequence : FtpCommandSequence
	{
		/// <summary>
		/// Marker IDs kept for folder bookkeeping; they are negative so they cannot match the
		/// open/close marker IDs taken from m_uniqueID, which count up from 0.
		/// </summary>
		private const int PopFolderMarker = -1;
		private const int ChangeFolderMarker = -2;

		public SendMultipleFilesFtpCommandSequence( string localFileMask, bool recursive, bool recreateFolderStructure, bool preAllocateStorage, IProvideFtpCommands commandProvider )
		{
			if( localFileMask == null )
				throw new ArgumentNullException( "localFileMask" );
			if( commandProvider == null )
				throw new ArgumentNullException( "commandProvider" );

			// The first queued command asks the server for its current folder; its reply pushes
			// the starting remote folder and starts the local scan.
			this.AddCommand( new CurrentFolderFtpCommand() );

			m_localFileMask = localFileMask;
			m_recursive = recursive;
			m_recreateFolderStructure = recreateFolderStructure;
			m_preAllocateStorage = preAllocateStorage;
			m_commandProvider = commandProvider;
		}


		/// <summary>
		/// Copies only the settings and starts a fresh queue holding a single current-folder
		/// command, so a copy scans the local files again instead of reusing queued commands or
		/// status.
		/// </summary>
		protected SendMultipleFilesFtpCommandSequence( SendMultipleFilesFtpCommandSequence template )
			: base( new BaseFtpCommand[] { new CurrentFolderFtpCommand() } )
		{
			m_commandProvider = template.m_commandProvider;
			m_localFileMask = template.m_localFileMask;
			m_preAllocateStorage = template.m_preAllocateStorage;
			m_recreateFolderStructure = template.m_recreateFolderStructure;
			m_recursive = template.m_recursive;
		}


		public override BaseFtpCommand GetCopy()
		{
			return new SendMultipleFilesFtpCommandSequence( this );
		}

		public event TransferringFileEventHandler SendingFile;

		private void OnSendingFile( string localFilename, string remoteFilename )
		{
			TransferringFileEventHandler tmpEvent = this.SendingFile;
			if( tmpEvent != null )
			{
				TransferringFileEventArgs e = new TransferringFileEventArgs( localFilename, remoteFilename );
				tmpEvent( this, e );
			}
		}

		public event FileTransferStatusEventHandler FileTransferStatus;

		private void OnFileTransferStatus()
		{
			FileTransferStatusEventHandler tmpEvent = this.FileTransferStatus;
			if( tmpEvent != null )
				tmpEvent( this, m_status );
		}

		public event MultipleFileTransferErrorEventHandler MultipleFileTransferError;

		/// <summary>
		/// Returns the handler's chosen action, or Abort when no handler is attached, so an
		/// unhandled error stops the sequence.
		/// </summary>
		private MultipleFileTransferErrorAction OnMultipleFileTransferError( string localItemName, string remoteItemName, FtpItemType remoteItemType, Exception exception )
		{
			MultipleFileTransferErrorEventHandler tmpEvent = this.MultipleFileTransferError;
			if( tmpEvent != null )
			{
				MultipleFileTransferErrorEventArgs e = new MultipleFileTransferErrorEventArgs( localItemName, remoteItemName, remoteItemType, exception );
				tmpEvent( this, e );

				return e.Action;
			}

			return MultipleFileTransferErrorAction.Abort;
		}

		/// <summary>
		/// A send sequence resets the shared status to its own file before it runs; markers are
		/// consumed here and answered with false, and every other command gets true.
		/// </summary>
		protected override bool OnCommandStarting( BaseFtpCommand command )
		{
			SendFileFtpCommandSequence storeCommand = command as SendFileFtpCommandSequence;
			MarkerFtpCommand marker = command as MarkerFtpCommand;

			if( storeCommand != null )
			{
				m_status.SetLocalFilename( storeCommand.StoreCommand.LocalFilename );
				m_status.SetRemoteFilename( storeCommand.StoreCommand.RemoteFilename );
				m_status.SetBytesTotal( storeCommand.StoreCommand.LocalFileSize );
				m_status.SetStart();

				this.OnSendingFile( storeCommand.StoreCommand.LocalFilename, storeCommand.StoreCommand.RemoteFilename );
			}
			else if( marker != null )
			{
				// Returns to the parent: the top of the stack holds the folder recorded by the
				// current-folder command queued at the start of this subfolder level, so a change
				// back to it is inserted.
				if( marker.UniqueID == ChangeFolderMarker )
				{
					if( m_currentFolders.Count == 0 )
						throw new FtpInternalException( "Unexpected empty folder list." );

					InsertCommand( new ChangeFolderFtpCommand( ( string )m_currentFolders.Peek() ) );
				}
				else if( marker.UniqueID == PopFolderMarker )
				{
					if( m_currentFolders.Count == 0 )
						throw new FtpInternalException( "Unexpected empty folder list." );

					m_currentFolders.Pop();
				}

				return false;
			}

			return true;
		}

		protected override bool OnCommandCompleted( BaseFtpCommand command, FtpReply reply )
		{
			CurrentFolderFtpCommand currentFolderCommand = command as CurrentFolderFtpCommand;

			// A completed command clears the remembered failed create, so a create is retried only
			// when it failed right before a failing change.
			m_lastFailedCreateFolder = null;

			if( currentFolderCommand != null )
			{
				// Every current-folder reply is pushed, the first one included, which records the
				// remote starting folder.
				m_currentFolders.Push( currentFolderCommand.CurrentFolder );

				if( m_firstCommand )
				{
					m_firstCommand = false;

					string path = string.Empty;
					string filenameMask = string.Empty;

					try
					{
						// For "C:\data\*.txt" the folder is "C:\data" and the mask "*.txt".
						path = System.IO.Path.GetDirectoryName( m_localFileMask );
						filenameMask = System.IO.Path.GetFileName( m_localFileMask );
					}
					catch( ArgumentException ae )
					{
						throw new FtpIOException( "The local folder path is invalid.", ae );
					}
					catch( System.IO.PathTooLongException e )
					{
						throw new FileSystemIOException( "The parent's full name is too long for local file mask : " + m_localFileMask, null, e );
					}

					DiskFolder localFolder = null;

					try
					{
						localFolder = new DiskFolder( path );
					}
					catch( FileSystemException fse )
					{
						throw new FtpIOException( "The local folder path is invalid.", fse );
					}

					this.MatchLocalFiles( localFolder, filenameMask, m_recursive, m_recreateFolderStructure );
				}
			}

			return true;
		}

		/// <summary>
		/// Handles a failed command; true aborts the rest of the sequence and false lets the queue
		/// go on. Once the sequence is aborted, every failure just aborts.
		/// </summary>
		protected override bool OnCommandCompleted( BaseFtpCommand command, Exception except )
		{
			if( this.Aborted )
				return true;

			CreateFolderFtpCommand createFolderCommand = command as CreateFolderFtpCommand;
			ChangeFolderFtpCommand changeFolderCommand = command as ChangeFolderFtpCommand;
			SendFileFtpCommandSequence sendFileCommand = command as SendFileFtpCommandSequence;

			CreateFolderFtpCommand lastCreateFolderCommand = m_lastFailedCreateFolder;

			m_lastFailedCreateFolder = null;

			// A failed create does not stop the queue; it is remembered so that, if the following
			// change fails and the user retries, the create is queued again as well.
			if( createFolderCommand != null )
			{
				m_lastFailedCreateFolder = createFolderCommand;
				return false;
			}
			else if( changeFolderCommand != null )
			{
				MultipleFileTransferErrorAction action = this.OnMultipleFileTransferError( string.Empty, changeFolderCommand.Folder, changeFolderCommand.Link ? FtpItemType.Link : FtpItemType.Folder, except );

				switch( action )
				{
					case MultipleFileTransferErrorAction.Abort:
						return true;

					// Removes everything from the next open marker to its matching close marker.
					// This skips that subfolder's files and also the change back to the parent,
					// which is not needed because the remote folder never changed.
					case MultipleFileTransferErrorAction.Ignore:
						this.RemoveMarkedCommands();
						return false;

					// Retry queues a copy of the failed change and, when the create just before it
					// also failed, a copy of that create.
					case MultipleFileTransferErrorAction.Retry:
						if( lastCreateFolderCommand != null )
							InsertCommand( lastCreateFolderCommand.GetCopy() );

						InsertCommand( changeFolderCommand.GetCopy() );
						return false;
				}
			}
			else if( sendFileCommand != null )
			{
				MultipleFileTransferErrorAction action = this.OnMultipleFileTransferError( sendFileCommand.StoreCommand.LocalFilename, sendFileCommand.StoreCommand.RemoteFilename, FtpItemType.File, except );

				switch( action )
				{
					case MultipleFileTransferErrorAction.Abort:
						return true;

					case MultipleFileTransferErrorAction.Ignore:
						// The file is counted as skipped and the queue moves on.
						this.SkipFile();
						return false;

					case MultipleFileTransferErrorAction.Retry:
						// The retry copy's store command is hooked to OnProgression so status
						// events keep flowing; OnDisposing unhooks it.
						SendFileFtpCommandSequence copySendFileCommand = ( SendFileFtpCommandSequence )sendFileCommand.GetCopy();
						copySendFileCommand.StoreCommand.Progression += new ProgressionEventHandler( this.OnProgression );

						InsertCommand( copySendFileCommand );
						return false;
				}
			}

			return true; //return true to abort the remaining sequence
		}

		/// <summary>
		/// Unhooks the progress handler that was added when each send sequence was built or
		/// retried.
		/// </summary>
		protected override void OnDisposing( BaseFtpCommand command )
		{
			SendFileFtpCommandSequence sendFileCommand = command as SendFileFtpCommandSequence;

			if( sendFileCommand != null )
				sendFileCommand.StoreCommand.Progression -= new ProgressionEventHandler( this.OnProgression );
		}

		/// <summary>
		/// Builds the queue depth first: this folder's files, then each subfolder. With folder
		/// recreation, each level is a current-folder command; then, for each subfolder, create,
		/// change, open marker N, its contents, a change-back marker and close marker N; and last a
		/// pop marker.
		/// </summary>
		private void MatchLocalFiles( AbstractFolder localFolder, string localMask, bool recursive, bool recreateFolderStructure )
		{
			// Is there local files matching the mask in the local folder
			AbstractFile[] localFiles = localFolder.GetFiles( false, localMask );

			foreach( AbstractFile localFile in localFiles )
			{
				TypeFtpCommand typeCommand = m_commandProvider.GetTypeCommand( false );
				DataFtpCommand dataCommand = m_commandProvider.GetDataCommand();
				AllocateFtpCommand allocateCommand = null;
				StoreFileFtpCommand storeCommand = new StoreFileFtpCommand( localFile, localFile.Name );

				// Zero-length files get no allocate command.
				if( m_preAllocateStorage == true &&
					storeCommand.LocalFileSize > 0 )
				{
					allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );
				}

				storeCommand.Progression += new ProgressionEventHandler( this.OnProgression );

				this.AddCommand( new SendFileFtpCommandSequence( typeCommand, dataCommand, allocateCommand, storeCommand ) );

				// Totals grow while the queue is built, so status reports know the size of the
				// whole job before any transfer starts.
				m_status.AddAllBytesTotal( storeCommand.LocalFileSize );
				m_status.IncrementFilesTotal();
			}

			// Continue recursively for all folders of the local folder
			if( recursive )
			{
				AbstractFolder[] localFolders = localFolder.GetFolders( false );

				if( localFolders.Length > 0 )
				{
					// Its reply pushes the folder this level returns to after each subfolder.
					if( recreateFolderStructure == true )
						this.AddCommand( new CurrentFolderFtpCommand() );

					foreach( AbstractFolder subLocalFolder in localFolders )
					{
						int subFolderMarkerID = 0;

						if( recreateFolderStructure == true )
						{
							this.AddCommand( new CreateFolderFtpCommand( subLocalFolder.Name ) );
							this.AddCommand( new ChangeFolderFtpCommand( subLocalFolder.Name ) );

							subFolderMarkerID = m_uniqueID++;

							this.AddCommand( new OpenMarkerFtpCommand( subFolderMarkerID ) );
						}

						// Passes true because reaching this point already means recursion is on.
						this.MatchLocalFiles( subLocalFolder, localMask, true, recreateFolderStructure );

						if( recreateFolderStructure == true )
						{
							this.AddCommand( new MarkerFtpCommand( ChangeFolderMarker ) );
							this.AddCommand( new CloseMarkerFtpCommand( subFolderMarkerID ) );
						}
					}

					if( recreateFolderStructure == true )
						this.AddCommand( new MarkerFtpCommand( PopFolderMarker ) );
				}
			}
		}

		/// <summary>
		/// Sets the running file's transferred bytes, counts the file when it completes and raises
		/// the status event. ApplyBytes is called only after the event, so handlers see the
		/// completed file's figures before they are applied.
		/// </summary>
		private void OnProgression( object sender, ProgressionEventArgs e )
		{
			m_status.SetBytesTransferred( e.Transferred );

			if( e.Completed == true )
				m_status.IncrementFilesTransferred();

			this.OnFileTransferStatus();

			if( e.Completed == true )
				m_status.ApplyBytes();
		}

		/// <summary>
		/// Skipped bytes are the remainder not yet sent: a 1000-byte file that fails after 400
		/// bytes adds 600 skipped bytes. Nothing is added once all bytes have been sent.
		/// </summary>
		private void SkipFile()
		{
			if( m_status.BytesTotal > m_status.BytesTransferred )
				m_status.SetBytesSkipped( m_status.BytesTotal - m_status.BytesTransferred );

			m_status.IncrementFilesSkipped();

			this.OnFileTransferStatus();

			m_status.ApplyBytes();
		}

		/// <summary>
		/// Removes commands from the next open marker up to the close marker with the same ID, so
		/// any nested subfolder markers inside are removed too. Each removed send sequence is
		/// counted as skipped, and every removed command is unhooked and disposed. Throws if no
		/// open marker comes back first.
		/// </summary>
		private void RemoveMarkedCommands()
		{
			OpenMarkerFtpCommand openCommand = this.RemoveNextCommand( typeof( OpenMarkerFtpCommand ) ) as OpenMarkerFtpCommand;
			if( openCommand == null )
				throw new FtpInternalException( "Unexpected FTP command in chain." );

			CloseMarkerFtpCommand closeCommand = null;

			do
			{
				BaseFtpCommand command = this.RemoveNextCommand( null );

				closeCommand = command as CloseMarkerFtpCommand;

				if( closeCommand != null )
				{
					// A close marker from a nested subfolder has a different ID and does not end
					// the loop.
					if( closeCommand.UniqueID != openCommand.UniqueID )
						closeCommand = null;
				}
				else
				{
					SendFileFtpCommandSequence sendFileCommand = command as SendFileFtpCommandSequence;

					if( sendFileCommand != null )
					{
						// Status is pointed at the removed file so SkipFile reports it with that
						// file's own size.
						m_status.SetLocalFilename( sendFileCommand.StoreCommand.LocalFilename );
						m_status.SetRemoteFilename( sendFileCommand.StoreCommand.RemoteFilename );
						m_status.SetBytesTotal( sendFileCommand.StoreCommand.LocalFileSize );

						this.SkipFile();
					}
				}

				if( command != null )
				{
					this.OnDisposing( command );
					command.Dispose();
				}

			} while( closeCommand == null );

			this.OnDisposing( openCommand );
			openCommand.Dispose();
		}

		private string m_localFileMask = string.Empty;
		private bool m_recursive;
		private bool m_recreateFolderStructure;
		private bool m_preAllocateStorage;
		private FileTransferStatusEventArgs m_status = new FileTransferStatusEventArgs();
		/// <summary>
		/// Only the first current-folder reply starts the local scan; later replies only push
		/// folders.
		/// </summary>
		private bool m_firstCommand = true;
		/// <summary>
		/// Remote folders to return to: pushed by current-folder replies, read by change-back
		/// markers, popped by pop markers.
		/// </summary>
		private System.Collections.Stack m_currentFolders = new System.Collections.Stack();
		private IProvideFtpCommands m_commandProvider;
		private int m_uniqueID;
		/// <summary>
		/// The create command whose failure was the last one seen, kept for a retry of the change
		/// that follows it.
		/// </summary>
		private CreateFolderFtpCommand m_lastFailedCreateFolder;
	}
}
