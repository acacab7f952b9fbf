namespace Xceed.Utils.Storage {

	using System;
	using System.Collections.Generic;
	using System.IO;
	using Xceed.FileSystem;
	using Xceed.Utils;
	using Xceed.Zip;

	/// <summary>
	/// Writes each disk part to its own temp file in the working folder, then moves every part over
	/// its disk on commit. With the two short constructors m_matchingFiles stays null, and it
	/// behaves as a plain CommitFile.
	/// </summary>
	internal class SpannedCommitFile : CommitFile, ISpannedStorage {
		public SpannedCommitFile( AbstractFile matchingFile ) : base( matchingFile, null ) {
		}

		public SpannedCommitFile( AbstractFile matchingFile, AbstractFolder alternateWorkingFolder ) : base( matchingFile, alternateWorkingFolder ) {
		}

		public SpannedCommitFile( FileSystemEventsSession session, ISpannedStorage storage, uint diskNumber, AbstractFolder alternateWorkingFolder )
			: base( storage.StorageFile, alternateWorkingFolder ) {
			if( storage == null ) {
				throw new ArgumentNullException( "storage" );
			}
			if( alternateWorkingFolder == null ) {
				throw new ArgumentNullException( "alternateWorkingFolder" );
			}

			m_session = session;
			m_storage = storage;
			m_firstCommitDiskNumber = diskNumber;
			m_currentDiskNumber = diskNumber;
			m_matchingFiles = new List<FilePair>();

			// Batch updates go through the working folder, not the archive's folder.
			this.SetBatchUpdateable( alternateWorkingFolder );
		}

		#region CommitFile overrides

		protected FileSystemEventsSession Session {
			get {
				return m_session;
			}
		}

		protected ISpannedStorage ActualStorage {
			get {
				return m_storage;
			}
		}

		public uint FirstCommitDiskNumber {
			get {
				return m_firstCommitDiskNumber;
			}
		}

		protected override Stream DoAddWriteReference() {
			// Required to swap the CommitFile with SpannedCommitFile in ContinuousStorageStream.
			if( m_matchingFiles == null ) {
				Stream stream = base.DoAddWriteReference();
				stream = new ContiguousStorageStream( stream );
				return stream;
			}

			AbstractFile file = m_storage.StorageFile;

			AbstractFolder originalFolder = file.ParentFolder;

			AbstractFolder workingFolder = this.AlternateWorkingFolder;

			// it can't use the CommitFile hack if the parent is the same
			// as the working folder
			if( originalFolder.IsSameAs( workingFolder ) ) {
				string message = string.Format(
					"When updating a split or spanned archive, the temporary folder <{0}> cannot be the same as where the archive is stored <{1}>.",
					workingFolder.FullName,
					originalFolder.FullName );
				throw new ArgumentException( message );
			}

			AbstractFile writingFile = workingFolder.CreateTempFile();
			// The destination stays null until commit decides which disk each part replaces.
			FilePair fp = new FilePair( null, writingFile );

			m_matchingFiles.Add( fp );
			this.WritingFile = writingFile;
			m_currentStream = writingFile.OpenWrite( true, FileShare.None );

			// This object is passed as the storage, so disk changes during writing call back into
			// ChangeDisk here.
			Stream storageStream = new StorageStream( m_session, this, m_currentStream, true );
			return storageStream;
		}

		protected override void DoReleaseWriteReference() {
			// Required to swap the CommitFile with SpannedCommitFile in ContinuousStorageStream.
			if( m_matchingFiles == null ) {
				base.DoReleaseWriteReference();
				return;
			}

			try {
				this.OnSpannedCommitMovingWritingFiles( m_session, m_storage, m_matchingFiles );

				// determines the default disk number to update for files that were not created during the update
				uint diskNumber = m_firstCommitDiskNumber;

				foreach( FilePair pair in m_matchingFiles ) {
					// fine tune where the updated file will be written
					// since the default dest may be incorrect
					pair.MatchingFile = null;

					try {
						this.OnSpannedCommitMovingWritingFile( m_session, m_storage, pair );

						// there are situations where the pair was not set but has an idea of
						// where it should have been put, so we MUST use that first...
						if( pair.MatchingFile == null ) {
							// we know for sure that a CommitFile is only used in read/write mode so this is ok
							m_storage.ChangeDisk( m_session, diskNumber, DiskRequiredReason.Updating );
							pair.MatchingFile = m_storage.StorageFile;
						}

						pair.WritingFile.MoveTo( pair.MatchingFile, true );
					} catch( CommitFileException ) {
						// ok to ignore, we continue the commit regardless of what happens
					}

					// Incremented even when a part was skipped, so later parts keep their disk.
					diskNumber++;
				}

				this.OnSpannedCommitMoveWritingFilesCompleted( m_session, m_storage, m_matchingFiles );
			} finally {
				// Cleared even if a move threw.
				m_matchingFiles.Clear();
			}
		}

		// The parts written before the current one are deleted too.
		public override void Revert() {
			base.Revert();

			if( m_matchingFiles != null ) {
				foreach( FilePair pair in m_matchingFiles ) {
					// The current part is left alone; the base class deletes it when the reverted
					// stream closes.
					if( pair.WritingFile != this.WritingFile )
						pair.WritingFile.Delete();
				}
			}
		}

		protected virtual void OnSpannedCommitMovingWritingFiles( FileSystemEventsSession session, ISpannedStorage storage, IList<FilePair> matchingFiles ) {
		}

		protected virtual void OnSpannedCommitMovingWritingFile( FileSystemEventsSession session, ISpannedStorage storage, FilePair pair ) {
		}

		protected virtual void OnSpannedCommitMoveWritingFilesCompleted( FileSystemEventsSession session, ISpannedStorage storage, IList<FilePair> matchingFiles ) {
		}

		#endregion

		#region implementation

		protected class FilePair {
			public AbstractFile MatchingFile;
			public AbstractFile WritingFile;

			public FilePair( AbstractFile matchingFile, AbstractFile writingFile ) {
				this.MatchingFile = matchingFile;
				this.WritingFile = writingFile;
			}
		}

		#endregion

		#region ISpannedStorage implementation

		public AbstractFile StorageFile {
			get {
				return this.WritingFile;
			}
		}

		public ulong SplitSize {
			get {
				return m_storage.SplitSize;
			}
		}

		public bool AllowSpanning {
			get {
				return m_storage.AllowSpanning;
			}
		}

		public uint CurrentDiskNumber {
			get {
				return m_currentDiskNumber;
			}
		}

		public bool IsOnLastDisk {
			get {
				throw new NotSupportedException();
			}
		}

		public bool HaveCurrentDiskNumber {
			get {
				return true;
			}
		}

		/// <summary>
		/// Disks only move forward, so the current disk is also the last.
		/// </summary>
		public uint LastDiskNumber {
			get {
				return m_currentDiskNumber;
			}
		}

		public bool HaveLastDiskNumber {
			get {
				return true;
			}
		}

		public void ChangeDisk( FileSystemEventsSession session, uint diskNumber, DiskRequiredReason reason ) {
			m_currentStream = null;

			// Example: current disk 3 and first disk 2 give index 1. A disk below the first
			// overflows the checked cast and throws.
			int inx = checked((int)(m_currentDiskNumber - m_firstCommitDiskNumber));
			FilePair pair = m_matchingFiles[inx];

			m_currentDiskNumber = diskNumber;

			inx = checked((int)(m_currentDiskNumber - m_firstCommitDiskNumber));

			// Do this to keep the matching parts synchronized with m_currentDiskNumber.
			if( inx < m_matchingFiles.Count ) {
				throw new NotSupportedException( "SpannedCommitFile doesn't support changing to a previous disk. Only changing to a new disk is supported." );
			}

			AbstractFile writingFile = this.AlternateWorkingFolder.CreateTempFile();
			pair = new FilePair( null, writingFile );

			m_matchingFiles.Add( pair );
			this.WritingFile = writingFile;
		}

		public void DoChangeDisk( FileSystemEventsSession session, ref uint diskNumber, DiskRequiredReason reason, ref AbstractFile storageFile ) {
			m_storage.DoChangeDisk( session, ref diskNumber, reason, ref storageFile );
		}

		/// <summary>
		/// Opens the part most recently set by ChangeDisk.
		/// </summary>
		public Stream OpenStorageFileForWriting() {
			AbstractFile file = this.StorageFile;
			m_currentStream = file.OpenWrite( true, FileShare.None );

			return m_currentStream;
		}

		public Stream OpenStorageFileForReading() {
			throw new NotSupportedException();
		}
		#endregion

		private FileSystemEventsSession m_session;
		private ISpannedStorage m_storage;
		private uint m_firstCommitDiskNumber;
		private uint m_currentDiskNumber = 0;
		private Stream m_currentStream = null;
		private IList<FilePair> m_matchingFiles;
	}
}
