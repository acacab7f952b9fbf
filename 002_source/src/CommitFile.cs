/*
 * Wraps an AbstractFile so that writes go to a separate working file and replace the wrapped file
 * only when the written stream closes. Metadata, existence, naming, refresh, create, delete and
 * reads are all forwarded to the wrapped file. OpenWrite takes a single locked write reference
 * that creates the working file, either next to the target under its name or as a temp file in an
 * alternate folder. Closing the stream releases the reference and commits, unless Revert was
 * called first, in which case the working file is deleted and the target's name restored.
 */
namespace Xceed.Utils.Storage {
	using System;
	using System.IO;
	using System.Reflection;
	using System.Security;
	using Xceed.FileSystem;
	using Xceed.Utils.Streams;

	internal class CommitFile : AbstractFile {

		/// <summary>
		/// Passing null for the alternate folder makes the other constructor fall back to
		/// StorageHandler.DefaultTempFolder.
		/// </summary>
		public CommitFile( AbstractFile matchingFile ) : this( matchingFile, null ) {
		}

		public CommitFile( AbstractFile matchingFile, AbstractFolder alternateWorkingFolder ) {
			if( matchingFile == null ) {
				throw new ArgumentNullException( "matchingFile" );
			}

			m_matchingFile = matchingFile;
			m_alternateWorkingFolder = ( alternateWorkingFolder != null ) ? alternateWorkingFolder : StorageHandler.DefaultTempFolder;

			// The batch-update handler is resolved once here from the wrapped file, not looked up
			// again on each access.
			this.SetBatchUpdateable( matchingFile );
		}

		#region AbstractFile overrides

		protected override IBatchUpdateable BatchUpdateable {
			get {
				return m_batchUpdateable;
			}
		}

		/// <summary>
		/// Every metadata member reads and writes straight through the wrapped file, so during a
		/// same-folder write they report the file renamed with ".original".
		/// </summary>
		protected override bool DoHasAttributes {
			get {
				return m_matchingFile.HasAttributes;
			}
		}

		protected override FileAttributes DoAttributes {
			get {
				return m_matchingFile.Attributes;
			}

			set {
				m_matchingFile.Attributes = value;
			}
		}

		protected override bool DoHasLastWriteDateTime {
			get {
				return m_matchingFile.HasLastWriteDateTime;
			}
		}

		protected override DateTime DoLastWriteDateTime {
			get {
				return m_matchingFile.LastWriteDateTime;
			}

			set {
				m_matchingFile.LastWriteDateTime = value;
			}
		}

		protected override bool DoHasLastAccessDateTime {
			get {
				return m_matchingFile.HasLastAccessDateTime;
			}
		}

		protected override DateTime DoLastAccessDateTime {
			get {
				return m_matchingFile.LastAccessDateTime;
			}

			set {
				m_matchingFile.LastAccessDateTime = value;
			}
		}

		protected override bool DoHasCreationDateTime {
			get {
				return m_matchingFile.HasCreationDateTime;
			}
		}

		protected override DateTime DoCreationDateTime {
			get {
				return m_matchingFile.CreationDateTime;
			}

			set {
				m_matchingFile.CreationDateTime = value;
			}
		}

		protected override bool DoExists {
			get {
				return m_matchingFile.Exists;
			}
		}

		protected override string DoFullName {
			get {
				return m_matchingFile.FullName;
			}
		}

		protected override string DoName {
			get {
				return m_matchingFile.Name;
			}

			set {
				m_matchingFile.Name = value;
			}
		}

		protected override AbstractFolder DoParentFolder {
			get {
				return m_matchingFile.ParentFolder;
			}
		}

		protected override AbstractFolder DoRootFolder {
			get {
				return m_matchingFile.RootFolder;
			}
		}

		protected override long DoSize {
			get {
				return m_matchingFile.Size;
			}
		}

		protected override void DoRefresh( FileSystemEventsSession session ) {
			// Bracketing the forwarded call as a sub-operation nests its events inside the
			// caller's session, and the finally closes the bracket even when the call throws.
			session.Events.BeginSubOperation();
			try {
				m_matchingFile.Refresh( session.Events, session.UserData );
			} finally {
				session.Events.EndSubOperation();
			}
		}

		protected internal override void DoCreate( FileSystemEventsSession session ) {
			session.Events.BeginSubOperation();
			try {
				m_matchingFile.Create( session.Events, session.UserData );
			} finally {
				session.Events.EndSubOperation();
			}
		}

		protected internal override void DoDelete( FileSystemEventsSession session ) {
			session.Events.BeginSubOperation();
			try {
				m_matchingFile.Delete( session.Events, session.UserData );
			} finally {
				session.Events.EndSubOperation();
			}
		}

		/// <summary>
		/// Equality is delegated through reflection to the target's own IsSameAs, given the wrapped
		/// file, so a CommitFile matches whatever its wrapped file matches; false when no such
		/// method is found.
		/// </summary>
		public override bool IsSameAs( FileSystemItem target ) {
			MethodInfo method = target.GetType().GetMethod( "IsSameAs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
			if( method == null ) {
				return false;
			}

			return (bool)method.Invoke( target, new object[] { m_matchingFile } );
		}

		protected override bool IsPathRooted( string path ) {
			// Path-rooting rules come from the wrapped file's non-public IsPathRooted through
			// reflection; false when the method is absent.
			MethodInfo method = m_matchingFile.GetType().GetMethod( "IsPathRooted", BindingFlags.Instance | BindingFlags.NonPublic );
			if( method == null ) {
				return false;
			}

			return (bool)method.Invoke( m_matchingFile, new object[] { path } );
		}

		protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions ) {
			try {
				session.Events.BeginSubOperation();
				return m_matchingFile.OpenRead( session.Events, session.UserData, share, fileOptions );
			} finally {
				session.Events.EndSubOperation();
			}
		}

		protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions ) {
			// The working file always starts empty, so append mode cannot be honoured.
			if( !overwrite ) {
				throw new FileSystemNotSupportedException( "Cannot open a CommitFile for appending.", null );
			}

			if( ( share & FileShare.Write ) == FileShare.Write ) {
				throw new FileSystemNotSupportedException( "Cannot open a CommitFile more than once for writing.", null );
			}

			// Creates the working file; a second open while one is pending fails inside
			// AddWriteReference.
			Stream write = AddWriteReference();
			try {
				NotifyStream notifyStream = new NotifyStream( write, null );
				// Closing the returned stream is what triggers commit or revert.
				notifyStream.ClosingStream += new ClosingStreamEventHandler( this.NotifyStream_ClosingWriteStream );
				return notifyStream;
			} catch {
				// If wrapping fails, the raw stream is closed and the reference released without
				// committing, which deletes the working file.
				write.Close();
				ReleaseWriteReference( false );
				throw;
			}
		}

		#endregion

		protected virtual Stream DoAddWriteReference() {
			// try to save it alongside the original...

			if( m_matchingFile.HostFile == null ) {
				m_originalName = m_matchingFile.Name; // backup

				try {
					// For "data.bin", the original becomes "data.bin.original" and the working
					// file is a fresh "data.bin" in the same folder.
					m_matchingFile.Name += ".original";

					m_writingFile = m_matchingFile.ParentFolder.GetFile( m_originalName );
					m_sameParent = true;
				} catch {
					// restore original name
					m_matchingFile.Name = m_originalName;
					// Rename or lookup failed: undo the rename and clear state so the temp-folder
					// branch below runs.
					m_originalName = string.Empty;
					m_writingFile = null;
					m_sameParent = false;
				}

				if( m_writingFile != null ) {
					if( m_writingFile.Exists ) {
						// A file still present under the original name means the name was not
						// freed, so writing there would collide.
						throw new ItemAlreadyExistsException( "The output file already exists.", m_writingFile );
					}

					try {
						return m_writingFile.CreateWrite( FileShare.None );
					} catch {
						// Creation failed: remove any partial file, restore the name, and fall
						// through to the alternate folder.
						if( m_writingFile.Exists ) {
							m_writingFile.Delete();
						}

						// restore original name
						m_matchingFile.Name = m_originalName;
						m_originalName = string.Empty;
						m_writingFile = null;
						m_sameParent = false;
					}
				}
			}

			// ...or in alternate location

			if( m_writingFile == null ) {
				// Fallback: a new temp file in the alternate folder, opened for overwrite.
				m_writingFile = m_alternateWorkingFolder.CreateTempFile();
				return m_writingFile.OpenWrite( true, FileShare.None );
			}

			return null;
		}

		protected virtual void DoReleaseWriteReference() {
			// Same-folder commit deletes the ".original" file and renames the wrapped file object
			// to the working file's name; errors here are swallowed, not reported.
			if( m_sameParent == true ) {
				try {
					// delete the original file
					if( m_matchingFile.Exists ) {
						m_matchingFile.Delete();
					}
					// rename the file
					m_matchingFile.Name = m_writingFile.Name;
				} catch {
					/* ignore, we don't want to know */
				}
			} else {
				// try to move it to the original file location
				// will raise exception if it failed
				try {
					// Temp-folder commit moves the temp file over the wrapped file, overwriting
					// it.
					m_writingFile.MoveTo( m_matchingFile, true );
				} catch( Exception ex ) {
					FileSystemException fse = ex as FileSystemException;

					try {
						m_writingFile.Delete();
					} catch {
						// dont' really throw the same exception in this specific case
						// because we want to be able to notify the user of the
						// problem more precisely
						if( fse != null && fse.Item == m_writingFile ) {
							// When the failed move blamed the temp file itself and the temp file
							// also cannot be deleted, a more specific message says the changes may
							// already be in place.
							throw new FileSystemIOException( "Though the changes may have been committed, the temporary file could not be deleted.", m_writingFile, ex );
						}
					}

					// since moveto failed, we have to report the exception
					throw new FileSystemIOException( "The temporary file could not be copied over its destination file.", m_writingFile, ex );
				}
			}
		}

		protected void SetBatchUpdateable( FileSystemItem item ) {
			try {
				// The property is non-public, so it is read through reflection; if it is missing,
				// the exception from GetGetMethod is swallowed and the root folder is tried
				// instead.
				MethodInfo method = item.GetType().GetProperty( "BatchUpdateable",
					BindingFlags.Instance | BindingFlags.NonPublic ).GetGetMethod( true );
				if( method != null ) {
					m_batchUpdateable = method.Invoke( item, null ) as IBatchUpdateable;
				}
			} catch {
			}

			if( m_batchUpdateable == null ) {
				m_batchUpdateable = item.RootFolder as IBatchUpdateable;
			}
		}

		// The changes are reverted, not committed, when the stream written is closed.
		public virtual void Revert() {
			// Only sets a flag; it takes effect when the write stream closes, so it must be called
			// before that.
			m_revert = true;
		}

		#region kludge

		/// <summary>
		/// Lets subclasses see or set the working file; a non-null value makes the next
		/// AddWriteReference fail.
		/// </summary>
		protected AbstractFile WritingFile {
			get {
				return m_writingFile;
			}

			set {
				m_writingFile = value;
			}
		}

		protected AbstractFolder AlternateWorkingFolder {
			get {
				return m_alternateWorkingFolder;
			}

			set {
				m_alternateWorkingFolder = value;
			}
		}
		#endregion

		#region implementation
		private Stream AddWriteReference() {
			lock( m_lock ) {
				// The count is raised before any work, so the catch's release drops it back to
				// zero and clears state.
				m_writingRef++;

				try {
					if( m_writingFile == null ) {
						return this.DoAddWriteReference();
					} else {
						throw new FileSystemInternalException( "A CommitFile cannot be open for writing more than once.", this );
					}
				} catch {
					// we failed, so we have to restore everything back to initial state
					this.ReleaseWriteReference( false );
					throw;
				}
			}
		}

		private void ReleaseWriteReference( bool commit ) {
			// no need to check for failures here since exceptions are just thrown
			// but it's okay because we want to throw in those situations

			lock( m_lock ) {
				// Work happens only when the count returns to zero; the finally clears the working
				// file so a new write can start even after a failed commit or revert.
				if( ( m_writingRef -= 1 ) == 0 ) {
					try {
						if( m_writingFile != null ) {
							if( commit ) {
								this.DoReleaseWriteReference();
							} else {
								try {
									m_writingFile.Delete();
									// Revert in the same folder gives the wrapped file back its
									// original name once the working file is gone.
									if( m_sameParent ) {
										m_matchingFile.Name = m_originalName;
										m_originalName = string.Empty;
									}
								} catch( Exception ex ) {
									// throwing starts true for the temp-folder case; in the
									// same-folder case it becomes true only if the working file is
									// renamed ".discarded" and the original name is restored. If
									// that rename fails it stays false and the second, longer
									// message is used.
									bool throwing = !m_sameParent;

									// make sure we cannot throw another exception in this part
									// because we are already throwing one but also because the rollback failed
									try {
										if( m_sameParent ) {
											m_writingFile.Name = m_writingFile.Name + ".discarded";
											m_matchingFile.Name = m_originalName;
											throwing = true;
										}
									} catch {
										/* ignore, we don't want to know */
									}

									if( throwing ) {
										throw new FileSystemIOException( "Could not delete the temporary file while reverting changes.", m_writingFile, ex );
									} else {
										throw new FileSystemIOException( "Could not delete the temporary file while reverting changes. The original file could not be renamed to its original name.", m_writingFile, ex );
									}
								}
							}
						}
					} finally {
						m_writingFile = null;
					}
				}
			}
		}

		private void NotifyStream_ClosingWriteStream( object sender, NotifyStreamArgs args ) {
			// Commits unless Revert was called before closing.
			this.ReleaseWriteReference( !m_revert );
		}

		#endregion

		private AbstractFile m_matchingFile;
		private AbstractFolder m_alternateWorkingFolder;

		/// <summary>
		/// Guards the reference count and the working-file fields across threads.
		/// </summary>
		private object m_lock = new object();

		private AbstractFile m_writingFile;
		private int m_writingRef;

		/// <summary>
		/// Holds the wrapped file's name before the ".original" rename, for restoring on revert or
		/// failure.
		/// </summary>
		private string m_originalName = string.Empty;
		/// <summary>
		/// True only while the working file sits beside the wrapped file rather than in the
		/// alternate folder.
		/// </summary>
		private bool m_sameParent;
		private bool m_revert;

		private IBatchUpdateable m_batchUpdateable;
	}
}
