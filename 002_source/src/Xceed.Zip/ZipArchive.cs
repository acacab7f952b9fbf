/*
 * Exposes a Zip archive's settings and batch updates by forwarding each property and call to the
 * per-archive handler held in m_zipHandler, or to static state on ZipHandler and StorageHandler
 * for the class-wide defaults. Most wrapped members catch any exception from the handler and pass
 * it through PrepareException, which can replace it with another exception built against the
 * archive and its last Zip file. The static DefaultExtraHeaders property converts between a flags
 * value and the handler's shared collection of extra-header objects, matching on each header's
 * Signature. BeginUpdate and EndUpdate each build an event session that names this archive as
 * sender and current item, then give it to the handler.
 */
using System;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip.Sfx;
using Xceed.Utils.Storage;

namespace Xceed.Zip
{
	/// <summary>
	/// Use the ZipArchive class to manage Zip archives.
	/// </summary>
	public partial class ZipArchive : ZippedFolder,
		IBatchUpdateable
	{
		/// <summary>
		/// Initializes a new instance of the ZipArchive class using the
		/// specified file as the Zip file containing the archive contents.
		/// </summary>
		/// <param name="zipFile">An AbstractFile object representing the Zip file.</param>
		public ZipArchive( AbstractFile zipFile )
			: this( FileSystemEvents.Empty, null, zipFile )
		{
		}

		#region public override string Comment {get;set;}

		/// <summary>
		/// Gets/sets the comment attached to the zip archive.
		/// </summary>
		public override string Comment
		{
			get
			{
				// Each wrapped accessor in this class has the same shape: a handler failure goes
				// to PrepareException, whose non-null result is thrown in its place, while a null
				// result makes the bare throw rethrow the original exception with its stack trace
				// kept.
				try
				{
					return m_zipHandler.ZipComment;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				// The limit counts string characters, not encoded bytes: 65,535 characters pass
				// and 65,536 are rejected. The check sits before the try, so this
				// ArgumentException reaches the caller without going through PrepareException.
				if( value.Length > 65535 )
					throw new ArgumentException( "The zip comment can not exceed 65535 characters." );

				try
				{
					m_zipHandler.ZipComment = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}
		#endregion

		public virtual string DefaultDecryptionPassword
		{
			get
			{
				try
				{
					return m_zipHandler.DefaultDecryptionPassword;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.DefaultDecryptionPassword = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		/// <summary>
		/// The password, method and strength defaults below are handed to the handler unchanged;
		/// this class checks none of them, so any error comes from the handler and is routed
		/// through PrepareException.
		/// </summary>
		public virtual string DefaultEncryptionPassword
		{
			get
			{
				try
				{
					return m_zipHandler.DefaultEncryptionPassword;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.DefaultEncryptionPassword = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public virtual EncryptionMethod DefaultEncryptionMethod
		{
			get
			{
				try
				{
					return m_zipHandler.DefaultEncryptionMethod;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.DefaultEncryptionMethod = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public virtual int DefaultEncryptionStrength
		{
			get
			{
				try
				{
					return m_zipHandler.DefaultEncryptionStrength;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.DefaultEncryptionStrength = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public virtual CompressionMethod DefaultCompressionMethod
		{
			get
			{
				try
				{
					return m_zipHandler.DefaultCompressionMethod;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.DefaultCompressionMethod = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public virtual CompressionLevel DefaultCompressionLevel
		{
			get
			{
				try
				{
					return m_zipHandler.DefaultCompressionLevel;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.DefaultCompressionLevel = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		/// <summary>
		/// Unlike the members above, this property and the Unicode policy, OEM code page and
		/// fallback byte properties have no try block, so a handler exception reaches the caller
		/// unconverted.
		/// </summary>
		public virtual TextEncoding DefaultTextEncoding
		{
			get
			{
				return m_zipHandler.DefaultTextEncoding;
			}

			set
			{
				m_zipHandler.DefaultTextEncoding = value;
			}
		}

		public virtual UnicodeUsagePolicy DefaultUnicodeUsagePolicy
		{
			get
			{
				return m_zipHandler.DefaultDefaultUnicodeUsagePolicy;
			}

			set
			{
				m_zipHandler.DefaultDefaultUnicodeUsagePolicy = value;
			}
		}

		/// <summary>
		/// Read-only; this is the same LastZipFile value that PrepareException attaches to
		/// converted errors.
		/// </summary>
		public AbstractFile ZipFile
		{
			get
			{
				try
				{
					return m_zipHandler.LastZipFile;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public SfxPrefix SfxPrefix
		{
			get
			{
				try
				{
					return m_zipHandler.SfxPrefix;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.SfxPrefix = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public long SplitSize
		{
			get
			{
				try
				{
					// The handler keeps the split size unsigned, while this property exposes it as
					// signed.
					ulong splitSizeUL = m_zipHandler.SplitSize;

					// A stored size of 2^63 or more cannot fit in a long, so it is refused here;
					// for example 0x8000000000000000 throws, while 0x7FFFFFFFFFFFFFFF is returned
					// as is. Because this throw is inside the try, it is also passed through
					// PrepareException.
					if( splitSizeUL > long.MaxValue )
						throw new ArgumentOutOfRangeException( "The split size is larger than " + long.MaxValue.ToString( "X" ) + ". You cannot use this property to retrieve the value." );

					// After the range check above this checked cast cannot overflow.
					return checked( ( long )splitSizeUL );
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					// Zero passes this check; only negative values are refused. A valid
					// non-negative long always fits in a ulong, so the checked cast below cannot
					// fail.
					if( value < 0 )
						throw new ArgumentOutOfRangeException( "SplitSize", value, "The split size cannot be less than zero." );

					m_zipHandler.SplitSize = checked( ( ulong )value );
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public SplitNameFormat SplitNameFormat
		{
			get
			{
				try
				{
					return m_zipHandler.SplitNameFormat;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.SplitNameFormat = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public bool AllowSpanning
		{
			get
			{
				try
				{
					return m_zipHandler.AllowSpanning;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.AllowSpanning = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		/// <summary>
		/// Static and forwarded to StorageHandler, so a change applies beyond this archive
		/// instance; there is no per-instance handler here, so no PrepareException wrapping is
		/// used.
		/// </summary>
		public static AbstractFolder DefaultTempFolder
		{
			get
			{
				return Xceed.Utils.Storage.StorageHandler.DefaultTempFolder;
			}

			set
			{
				Xceed.Utils.Storage.StorageHandler.DefaultTempFolder = value;
			}
		}

		/// <summary>
		/// Per-instance temporary folder held by this archive's handler, separate from the static
		/// DefaultTempFolder above.
		/// </summary>
		public AbstractFolder TempFolder
		{
			get
			{
				try
				{
					return m_zipHandler.TempFolder;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.TempFolder = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		public FolderPersistence DefaultFolderPersistence
		{
			get
			{
				try
				{
					return m_zipHandler.DefaultFolderPersistence;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}

			set
			{
				try
				{
					m_zipHandler.DefaultFolderPersistence = value;
				}
				catch( Exception except )
				{
					Exception exception = this.PrepareException( except );

					if( exception != null )
						throw exception;

					throw;
				}
			}
		}

		/// <summary>
		/// Static: reads and edits the collection on ZipHandler, not on this archive's handler.
		/// </summary>
		public static ExtraHeaders DefaultExtraHeaders
		{
			get
			{
				ExtraHeaders extraHeaders = ExtraHeaders.None;
				ExtraHeaderCollection zipHandlerExtraHeaders = ZipHandler.DefaultExtraHeaders;

				// The flags value is rebuilt from the collection on each read by matching each
				// header's Signature; headers with any other signature are skipped, so they never
				// show in the result.
				foreach( ExtraHeader extraHeader in zipHandlerExtraHeaders )
				{
					switch( extraHeader.Signature )
					{
						case 0x554E:
							extraHeaders |= ExtraHeaders.Unicode;
							break;

						case 0x000A:
							extraHeaders |= ExtraHeaders.FileTimes;
							break;

						case 0x5455:
							extraHeaders |= ExtraHeaders.ExtendedTimeStamp;
							break;

						case 0x7075:
							extraHeaders |= ExtraHeaders.UTF8Filename;
							break;

						case 0x6375:
							extraHeaders |= ExtraHeaders.UTF8Comment;
							break;
					}
				}

				return extraHeaders;
			}

			set
			{
				// Masking with the five known flags leaves the value unchanged only if no other
				// bit is set; any unknown bit throws before the collection is touched, so a
				// rejected value changes nothing.
				if( ( value & ( ExtraHeaders.Unicode | ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp | ExtraHeaders.UTF8Filename | ExtraHeaders.UTF8Comment ) ) != value )
					throw new ArgumentException( "Unknown extra header flag.", "DefaultExtraHeaders" );

				// For each of the five signatures in turn, a header is added only when its flag is
				// set and none is found, and the found header is removed only when its flag is
				// clear. For example, setting Unicode | FileTimes on a collection that holds only
				// an ExtendedTimeStamp header adds a Unicode and a FileTimes header and removes
				// the ExtendedTimeStamp one, while unchanged entries are left in place.
				ExtraHeader existingExtraHeader = ZipHandler.DefaultExtraHeaders.Find( 0x554E );

				if( ( value & ExtraHeaders.Unicode ) == ExtraHeaders.Unicode )
				{
					if( existingExtraHeader == null )
						ZipHandler.DefaultExtraHeaders.Add( new UnicodeExtraHeader() );
				}
				else
				{
					if( existingExtraHeader != null )
						ZipHandler.DefaultExtraHeaders.Remove( existingExtraHeader );
				}

				existingExtraHeader = ZipHandler.DefaultExtraHeaders.Find( 0x000A );

				if( ( value & ExtraHeaders.FileTimes ) == ExtraHeaders.FileTimes )
				{
					if( existingExtraHeader == null )
						ZipHandler.DefaultExtraHeaders.Add( new FileTimesExtraHeader() );
				}
				else
				{
					if( existingExtraHeader != null )
						ZipHandler.DefaultExtraHeaders.Remove( existingExtraHeader );
				}

				existingExtraHeader = ZipHandler.DefaultExtraHeaders.Find( 0x5455 );

				if( ( value & ExtraHeaders.ExtendedTimeStamp ) == ExtraHeaders.ExtendedTimeStamp )
				{
					if( existingExtraHeader == null )
						ZipHandler.DefaultExtraHeaders.Add( new ExtendedTimeStampExtraHeader() );
				}
				else
				{
					if( existingExtraHeader != null )
						ZipHandler.DefaultExtraHeaders.Remove( existingExtraHeader );
				}

				existingExtraHeader = ZipHandler.DefaultExtraHeaders.Find( 0x7075 );

				if( ( value & ExtraHeaders.UTF8Filename ) == ExtraHeaders.UTF8Filename )
				{
					if( existingExtraHeader == null )
						ZipHandler.DefaultExtraHeaders.Add( new UTF8FilenameExtraHeader() );
				}
				else
				{
					if( existingExtraHeader != null )
						ZipHandler.DefaultExtraHeaders.Remove( existingExtraHeader );
				}

				existingExtraHeader = ZipHandler.DefaultExtraHeaders.Find( 0x6375 );

				if( ( value & ExtraHeaders.UTF8Comment ) == ExtraHeaders.UTF8Comment )
				{
					if( existingExtraHeader == null )
						ZipHandler.DefaultExtraHeaders.Add( new UTF8CommentExtraHeader() );
				}
				else
				{
					if( existingExtraHeader != null )
						ZipHandler.DefaultExtraHeaders.Remove( existingExtraHeader );
				}
			}
		}

		/// <summary>
		/// Returns the handler's ReferenceCount as is, with no exception wrapping.
		/// </summary>
		public long PendingActionCount
		{
			get
			{
				return m_zipHandler.ReferenceCount;
			}
		}

		/// <summary>
		/// Static and held on ZipHandler, so the manager set here is not tied to this archive
		/// instance.
		/// </summary>
		public static IAesAlgorithmManager AesAlgorithmManager
		{
			get
			{
				return ZipHandler.AesAlgorithmManager;
			}
			set
			{
				ZipHandler.AesAlgorithmManager = value;
			}
		}

		public bool UseLocalMachineOEMCodePageForFilenames
		{
			get
			{
				return m_zipHandler.UseLocalMachineOEMCodePageForFilenames;
			}
			set
			{
				m_zipHandler.UseLocalMachineOEMCodePageForFilenames = value;
			}
		}

		public byte UnknownCharacterFallbackConversion
		{
			get
			{
				return m_zipHandler.UnknownCharacterFallbackConversion;
			}
			set
			{
				m_zipHandler.UnknownCharacterFallbackConversion = value;
			}
		}

		/// <summary>
		/// Release any Zip file management object cached in memory.
		/// </summary>
		public static void ClearCachedZipHandlers()
		{
			// Static call on ZipHandler; it needs no archive instance.
			ZipHandler.ClearZipHandlers();
		}

		#region IBatchUpdateable implementation

		/// <summary>
		/// Marks the beginning of one update in a sequence of update actions.
		/// </summary>
		public void BeginUpdate()
		{
			// Uses FileSystemEvents.Empty with null user data, which passes the null check in the
			// overload below.
			this.BeginUpdate( FileSystemEvents.Empty, null );
		}
		/// <summary>
		/// Marks the beginning of one update in a sequence of update actions.
		/// </summary>
		public void BeginUpdate( FileSystemEvents events, object userData )
		{
			// The null check sits outside the try, so this ArgumentNullException is not passed
			// through PrepareException.
			if( events == null )
				throw new ArgumentNullException( "events" );

			try
			{
				// The session is created with this archive as sender and current item before the
				// handler sees it, so events raised during the update name this archive.
				FileSystemEventsSession session = events.CreateSession( this, userData );
				session.CurrentItem = this;
				m_zipHandler.BeginUpdate( session );
			}
			catch( Exception except )
			{
				Exception exception = this.PrepareException( except );

				if( exception != null )
					throw exception;

				throw;
			}
		}

		/// <summary>
		/// Marks the end of one update in a sequence of update actions.
		/// </summary>
		public void EndUpdate()
		{
			// Same defaults as the parameterless BeginUpdate, so a Begin and End made without
			// events use the same empty event source.
			this.EndUpdate( FileSystemEvents.Empty, null );
		}

		/// <summary>
		/// Marks the end of one update in a sequence of update actions.
		/// </summary>
		public void EndUpdate( FileSystemEvents events, object userData )
		{
			// Same checks and session setup as BeginUpdate, but the session is given to the
			// handler's EndUpdate.
			if( events == null )
				throw new ArgumentNullException( "events" );

			try
			{
				FileSystemEventsSession session = events.CreateSession( this, userData );
				session.CurrentItem = this;
				m_zipHandler.EndUpdate( session );
			}
			catch( Exception except )
			{
				Exception exception = this.PrepareException( except );

				if( exception != null )
					throw exception;

				throw;
			}
		}
		#endregion

		#region private functions

		/// <summary>
		/// Returns the exception to throw in place of the given one, or null to rethrow the
		/// original; callers depend on that null meaning.
		/// </summary>
		private Exception PrepareException( Exception except )
		{
			// Reads LastZipFile directly from the handler, so the converted error refers to the
			// last Zip file the handler used.
			return ZipHandler.PrepareException( except, this, m_zipHandler.LastZipFile );
		}

		#endregion
	}
}
