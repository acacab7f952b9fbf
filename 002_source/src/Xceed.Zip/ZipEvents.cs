using System;
using System.ComponentModel;
using Xceed.FileSystem;

namespace Xceed.Zip
{
	/// <summary>
	/// Allows the ZipArchive object to report information about the different operations it is
	/// performing while managing a Zip archive.
	/// </summary>
	public class ZipEvents : FileSystemEvents
	{
		/// <summary>
		/// Occurs for every item of an archive being read.
		/// </summary>
		public event ReadingZipItemProgressionEventHandler ReadingZipItemProgression;
		/// <summary>
		/// Occurs for every item of an archive being prepared for writing to a Zip file.
		/// </summary>
		public event BuildingZipItemProgressionEventHandler BuildingZipItemProgression;
		/// <summary>
		/// Occurs when the number of bytes preparing a Zip file for writing is known.
		/// </summary>
		public event BuildingZipByteProgressionEventHandler BuildingZipByteProgression;
		/// <summary>
		/// Occurs when the number of bytes copying a flushed Zip file to its final destination
		/// is known.
		/// </summary>
		[Obsolete( "This event is no longer raised as the zip file is now created directly in its final destination. You can use the GatheringZipContentByteProgression event to retrieve progress information during the step preceding the creation of the zip file." )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public event CopyingZipByteProgressionEventHandler CopyingZipByteProgression;
		/// <summary>
		/// Occurs when the number of bytes gathering a Zip file content for writing is known.
		/// </summary>
		public event GatheringZipContentByteProgressionEventHandler GatheringZipContentByteProgression;
		/// <summary>
		/// Occurs when the current folder is full and a spanned archive requires to specify a new destination folder.
		/// </summary>
		public event DiskRequiredEventHandler DiskRequired;

		/// <summary>
		/// Overridden so that every session created from these events is a ZipEventsSession bound
		/// to this object, sender and user data.
		/// </summary>
		public override FileSystemEventsSession CreateSession( object sender, object userData )
		{
			return new ZipEventsSession( this, sender, userData );
		}

		/// <summary>
		/// These flags are true only while a handler is subscribed. Callers can test them before
		/// building event arguments. They are virtual so a subclass that overrides an On method can
		/// report true without subscribers.
		/// </summary>
		protected internal virtual bool WantsReadingZipItemProgression
		{
			get
			{
				return ( ( this.ReadingZipItemProgression != null ) );
			}
		}
		protected internal virtual bool WantsBuildingZipItemProgression
		{
			get
			{
				return ( ( this.BuildingZipItemProgression != null ) );
			}
		}
		protected internal virtual bool WantsBuildingZipByteProgression
		{
			get
			{
				return ( ( this.BuildingZipByteProgression != null ) );
			}
		}
		/// <summary>
		/// This still reports subscribers to the obsolete event, even though that event is no
		/// longer raised.
		/// </summary>
		protected internal virtual bool WantsCopyingZipByteProgression
		{
			get
			{
				return ( ( this.CopyingZipByteProgression != null ) );
			}
		}
		protected internal virtual bool WantsGatheringZipContentByteProgression
		{
			get
			{
				return ( ( this.GatheringZipContentByteProgression != null ) );
			}
		}
		protected internal virtual bool WantsDiskRequired
		{
			get
			{
				return ( ( this.DiskRequired != null ) );
			}
		}

		protected internal virtual void OnReadingZipItemProgression( object sender, ItemProgressionEventArgs e )
		{
			// Arguments are validated before the subscriber check, so bad arguments throw even
			// when nobody listens.
			this.ValidateParams( sender, e );

			if( this.ReadingZipItemProgression != null )
				this.ReadingZipItemProgression( sender, e );
		}

		protected internal virtual void OnBuildingZipItemProgression( object sender, ItemProgressionEventArgs e )
		{
			this.ValidateParams( sender, e );

			if( this.BuildingZipItemProgression != null )
				this.BuildingZipItemProgression( sender, e );
		}

		protected internal virtual void OnBuildingZipByteProgression( object sender, ByteProgressionEventArgs e )
		{
			this.ValidateParams( sender, e );

			if( this.BuildingZipByteProgression != null )
				this.BuildingZipByteProgression( sender, e );
		}

		[Obsolete( "This method should no longer be called as the zip file is now created directly in its final destination. You can override OnGatheringZipContentByteProgression to retrieve progress information during the step preceding the creation of the zip file." )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		protected internal virtual void OnCopyingZipByteProgression( object sender, ByteProgressionEventArgs e )
		{
			// This obsolete method still validates its arguments and raises the event if it is
			// called directly.
			this.ValidateParams( sender, e );

			if( this.CopyingZipByteProgression != null )
				this.CopyingZipByteProgression( sender, e );
		}

		protected internal virtual void OnGatheringZipContentByteProgression( object sender, ByteProgressionEventArgs e )
		{
			this.ValidateParams( sender, e );

			if( this.GatheringZipContentByteProgression != null )
				this.GatheringZipContentByteProgression( sender, e );
		}

		protected internal virtual void OnDiskRequired( object sender, DiskRequiredEventArgs e )
		{
			this.ValidateParams( sender, e );

			// With no subscriber, this method only validates its arguments and does nothing else.
			if( this.DiskRequired != null )
				this.DiskRequired( sender, e );
		}
	}
}
