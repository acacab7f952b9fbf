/*
 * Drives the zip-specific progress and disk-request events for one operation, using the sender,
 * user data and current items of the base session. Three ProgressionInfo counters (current file
 * bytes, all file bytes and all items) are created once and shared by reusable event-args objects.
 * The Initialize methods reset these counters before a phase, and the progression calls move them
 * forward. Each On method returns at once unless ZipEvents wants that event; otherwise it copies
 * the session's user data into the args, raises the event and copies the handler's user data back.
 * Byte events are throttled to 64 KiB steps, and the completion methods send the final event.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;
namespace Xceed.Zip
{
	public class ZipEventsSession : FileSystemEventsSession
	{
		/// <summary>
		/// Each args object is built once around the shared counters and reused for every event of
		/// its kind, so a handler that keeps one sees later changes.
		/// </summary>
		protected ItemProgressionEventArgs m_readingZipItemProgressionArgs;
		protected ByteProgressionEventArgs m_buildingZipByteProgressionArgs;
		protected ItemProgressionEventArgs m_buildingZipItemProgressionArgs;
		protected ByteProgressionEventArgs m_copyingZipByteProgressionArgs;
		protected ByteProgressionEventArgs m_gatheringZipContentByteProgressionArgs;
		protected ZipEvents m_zipEvents;
		protected ProgressionInfo m_zipCurrentFileBytes;
		protected ProgressionInfo m_zipAllFilesBytes;
		protected ProgressionInfo m_zipAllItems;
		public ZipEvents Events
		{
			get
			{
				return this.m_zipEvents;
			}
		}
		public ProgressionInfo ZipAllItems
		{
			get
			{
				return this.m_zipAllItems;
			}
		}
		public ProgressionInfo ZipAllFileBytes
		{
			get
			{
				return this.m_zipAllFilesBytes;
			}
		}
		public ProgressionInfo ZipCurrentFileBytes
		{
			get
			{
				return this.m_zipCurrentFileBytes;
			}
		}
		protected internal ZipEventsSession(ZipEvents events, object sender, object userData) : base(events, sender, userData)
		{
			this.m_zipEvents = events;
			this.m_zipCurrentFileBytes = new ProgressionInfo();
			this.m_zipAllFilesBytes = new ProgressionInfo();
			this.m_zipAllItems = new ProgressionInfo();
			this.m_readingZipItemProgressionArgs = new ItemProgressionEventArgs(this.m_zipAllItems);
			// The three byte-progression args wrap the same two counters, so building, copying and
			// gathering progress all advance one shared pair.
			this.m_buildingZipByteProgressionArgs = new ByteProgressionEventArgs(this.m_zipCurrentFileBytes, this.m_zipAllFilesBytes);
			this.m_buildingZipItemProgressionArgs = new ItemProgressionEventArgs(this.m_zipAllItems);
			this.m_copyingZipByteProgressionArgs = new ByteProgressionEventArgs(this.m_zipCurrentFileBytes, this.m_zipAllFilesBytes);
			this.m_gatheringZipContentByteProgressionArgs = new ByteProgressionEventArgs(this.m_zipCurrentFileBytes, this.m_zipAllFilesBytes);
		}
		/// <summary>
		/// Also resets the processed count, so a new phase starts from 0 of totalItems.
		/// </summary>
		public void InitializeTotalItems(long totalItems)
		{
			this.m_zipAllItems.Processed = 0L;
			this.m_zipAllItems.Total = totalItems;
		}
		public void InitializeTotalBytes(long totalBytes)
		{
			this.m_zipAllFilesBytes.Processed = 0L;
			this.m_zipAllFilesBytes.Total = totalBytes;
		}
		public void InitializeCurrentTotalBytes(long totalBytes)
		{
			// Call this once per file before its byte progression; both the 64 KiB throttle and
			// the zero-increment start event depend on this count starting at 0.
			this.m_zipCurrentFileBytes.Processed = 0L;
			this.m_zipCurrentFileBytes.Total = totalBytes;
		}
		public void OnReadingZipItemProgression(FileSystemItem currentItem)
		{
			if (!this.m_zipEvents.WantsReadingZipItemProgression)
			{
				return;
			}
			// The event is raised before the count is incremented, so for the first item the
			// handler sees Processed = 0.
			this.m_readingZipItemProgressionArgs.CurrentItem = currentItem;
			this.m_readingZipItemProgressionArgs.UserData = this.m_userData;
			try
			{
				this.m_zipEvents.OnReadingZipItemProgression(this.m_sender, this.m_readingZipItemProgressionArgs);
			}
			catch (Exception innerException)
			{
				// A handler failure reaches the caller as a TargetInvocationException, with the
				// original exception as InnerException.
				throw new TargetInvocationException(innerException);
			}
			// Reading UserData back passes any value the handler set on to the next event.
			this.m_userData = this.m_readingZipItemProgressionArgs.UserData;
			this.m_zipAllItems.Processed += 1L;
		}
		public void OnBuildingZipItemProgression(FileSystemItem currentItem)
		{
			if (!this.m_zipEvents.WantsBuildingZipItemProgression)
			{
				return;
			}
			this.m_buildingZipItemProgressionArgs.CurrentItem = currentItem;
			this.m_buildingZipItemProgressionArgs.UserData = this.m_userData;
			try
			{
				this.m_zipEvents.OnBuildingZipItemProgression(this.m_sender, this.m_buildingZipItemProgressionArgs);
			}
			catch (Exception innerException)
			{
				throw new TargetInvocationException(innerException);
			}
			this.m_userData = this.m_buildingZipItemProgressionArgs.UserData;
			this.m_zipAllItems.Processed += 1L;
		}
		public void OnBuildingZipByteProgression(long increment)
		{
			if (!this.m_zipEvents.WantsBuildingZipByteProgression)
			{
				return;
			}
			this.m_buildingZipByteProgressionArgs.UserData = this.m_userData;
			// A zero increment with nothing processed yet raises a start event for the file
			// without moving any counter.
			if (increment == 0L && this.m_zipCurrentFileBytes.Processed == 0L)
			{
				try
				{
					this.m_zipEvents.OnBuildingZipByteProgression(this.m_sender, this.m_buildingZipByteProgressionArgs);
				}
				catch (Exception innerException)
				{
					throw new TargetInvocationException(innerException);
				}
			}
			// Events fire only when the current-file count crosses a 64 KiB boundary or reaches
			// 100 percent. For example, from 60000 an increment of 10000 gives 70000, and 70000 /
			// 65536 = 1 > 0, so an event is raised. From 0, an increment of 1000 stays in block 0
			// and raises nothing.
			int previousBlock = (int)(this.m_zipCurrentFileBytes.Processed / 65536L);
			ProgressionInfo currentFileBytes = this.m_zipCurrentFileBytes;
			// The per-file and all-files counters advance by the same increment.
			currentFileBytes.Processed += increment;
			ProgressionInfo allFilesBytes = this.m_zipAllFilesBytes;
			allFilesBytes.Processed += increment;
			if (this.m_zipCurrentFileBytes.Processed / 65536L > (long)previousBlock || this.m_zipCurrentFileBytes.Percent == 100)
			{
				try
				{
					this.m_zipEvents.OnBuildingZipByteProgression(this.m_sender, this.m_buildingZipByteProgressionArgs);
				}
				catch (Exception innerException)
				{
					throw new TargetInvocationException(innerException);
				}
			}
			this.m_userData = this.m_buildingZipByteProgressionArgs.UserData;
		}
		[Obsolete("This should no longer be called as the zip file is now created directly in its final destination. You can override OnGatheringZipContentByteProgression to retrieve progress information during the step preceding the creation of the zip file."), EditorBrowsable(EditorBrowsableState.Never)]
		public void OnCopyingZipByteProgression(long increment)
		{
			if (!this.m_zipEvents.WantsCopyingZipByteProgression)
			{
				return;
			}
			// Unlike in the other byte methods, exceptions from these handlers propagate
			// unwrapped.
			if (increment == 0L && this.m_zipCurrentFileBytes.Processed == 0L)
			{
				this.m_zipEvents.OnCopyingZipByteProgression(this.m_sender, this.m_copyingZipByteProgressionArgs);
			}
			int previousBlock = (int)(this.m_zipCurrentFileBytes.Processed / 65536L);
			ProgressionInfo currentFileBytes = this.m_zipCurrentFileBytes;
			currentFileBytes.Processed += increment;
			ProgressionInfo allFilesBytes = this.m_zipAllFilesBytes;
			allFilesBytes.Processed += increment;
			this.m_copyingZipByteProgressionArgs.UserData = this.m_userData;
			if (this.m_zipCurrentFileBytes.Processed / 65536L > (long)previousBlock || this.m_zipCurrentFileBytes.Percent == 100)
			{
				this.m_zipEvents.OnCopyingZipByteProgression(this.m_sender, this.m_copyingZipByteProgressionArgs);
			}
			this.m_userData = this.m_copyingZipByteProgressionArgs.UserData;
		}
		public void OnGatheringZipContentByteProgression(long increment)
		{
			if (!this.m_zipEvents.WantsGatheringZipContentByteProgression)
			{
				return;
			}
			this.m_gatheringZipContentByteProgressionArgs.UserData = this.m_userData;
			if (increment == 0L && this.m_zipCurrentFileBytes.Processed == 0L)
			{
				try
				{
					this.m_zipEvents.OnGatheringZipContentByteProgression(this.m_sender, this.m_gatheringZipContentByteProgressionArgs);
				}
				catch (Exception innerException)
				{
					throw new TargetInvocationException(innerException);
				}
			}
			int previousBlock = (int)(this.m_zipCurrentFileBytes.Processed / 65536L);
			ProgressionInfo currentFileBytes = this.m_zipCurrentFileBytes;
			currentFileBytes.Processed += increment;
			ProgressionInfo allFilesBytes = this.m_zipAllFilesBytes;
			allFilesBytes.Processed += increment;
			if (this.m_zipCurrentFileBytes.Processed / 65536L > (long)previousBlock || this.m_zipCurrentFileBytes.Percent == 100)
			{
				try
				{
					this.m_zipEvents.OnGatheringZipContentByteProgression(this.m_sender, this.m_gatheringZipContentByteProgressionArgs);
				}
				catch (Exception innerException)
				{
					throw new TargetInvocationException(innerException);
				}
			}
			this.m_userData = this.m_gatheringZipContentByteProgressionArgs.UserData;
		}
		public void OnBuildingZipItemCompletion()
		{
			// Sends one closing event, only when at least one item was counted and without
			// incrementing the count. It then clears the item references so the reused args no
			// longer hold them.
			if (this.m_zipEvents.WantsBuildingZipItemProgression && this.m_buildingZipItemProgressionArgs.AllItems.Processed > 0L)
			{
				this.m_buildingZipItemProgressionArgs.UserData = this.m_userData;
				try
				{
					this.m_zipEvents.OnBuildingZipItemProgression(this.m_sender, this.m_buildingZipItemProgressionArgs);
				}
				catch (Exception innerException)
				{
					throw new TargetInvocationException(innerException);
				}
				this.m_buildingZipItemProgressionArgs.CurrentItem = null;
				this.m_buildingZipItemProgressionArgs.TargetItem = null;
				this.m_userData = this.m_buildingZipItemProgressionArgs.UserData;
			}
		}
		public void OnReadingZipItemCompletion()
		{
			if (this.m_zipEvents.WantsReadingZipItemProgression && this.m_readingZipItemProgressionArgs.AllItems.Processed > 0L)
			{
				this.m_readingZipItemProgressionArgs.UserData = this.m_userData;
				try
				{
					this.m_zipEvents.OnReadingZipItemProgression(this.m_sender, this.m_readingZipItemProgressionArgs);
				}
				catch (Exception innerException)
				{
					throw new TargetInvocationException(innerException);
				}
				this.m_readingZipItemProgressionArgs.CurrentItem = null;
				this.m_readingZipItemProgressionArgs.TargetItem = null;
				this.m_userData = this.m_readingZipItemProgressionArgs.UserData;
			}
		}
		public void OnCopyingZipByteCompletion()
		{
			// Always throws, so nothing can be reported through this method.
			throw new FileSystemInternalException("The CopyingZipByteCompletion event is now obsolete and should not be raised.");
		}
		public void OnGatheringZipContentByteCompletion()
		{
			// Feeds whatever remains of Total through the progression method so that the last
			// event shows the file complete. For example, Total 100000 and Processed 70000 give an
			// increment of 30000; both counts fall in block 1, so any event depends on the Percent
			// == 100 check. If Processed already reaches Total, nothing is raised.
			if (this.m_zipCurrentFileBytes.Total - this.m_zipCurrentFileBytes.Processed > 0L)
			{
				this.OnGatheringZipContentByteProgression(this.m_zipCurrentFileBytes.Total - this.m_zipCurrentFileBytes.Processed);
			}
		}
		public void OnBuildingZipByteCompletion()
		{
			// Applies the same top-up to building progress.
			if (this.m_zipCurrentFileBytes.Total - this.m_zipCurrentFileBytes.Processed > 0L)
			{
				this.OnBuildingZipByteProgression(this.m_zipCurrentFileBytes.Total - this.m_zipCurrentFileBytes.Processed);
			}
		}
		public void OnDiskRequired(DiskRequiredEventArgs e)
		{
			if (!this.m_zipEvents.WantsDiskRequired)
			{
				return;
			}
			// The args arrive already carrying the reason, segment and action. The session adds
			// its current items and user data, and the handler's choices stay in e after the call.
			e.CurrentItem = this.m_currentItem;
			e.TargetItem = this.m_targetItem;
			e.UserData = this.m_userData;
			try
			{
				this.m_zipEvents.OnDiskRequired(this.m_sender, e);
			}
			catch (Exception innerException)
			{
				throw new TargetInvocationException(innerException);
			}
			this.m_userData = e.UserData;
		}
	}
}
