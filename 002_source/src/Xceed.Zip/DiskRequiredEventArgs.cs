/*
 * Carries a request for another zip file segment to a DiskRequired handler. The constructor
 * validates and stores the reason, the current segment file, the disk number (counted from 1), the
 * split size and the default action. The handler answers by replacing ZipFile, SplitSize or
 * Action, whose setters apply the same checks as the constructor.
 */
using System;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;
namespace Xceed.Zip
{
	public class DiskRequiredEventArgs : FileSystemEventArgs
	{
		private DiskRequiredReason m_reason;
		private AbstractFile m_zipFile;
		private int m_number;
		private long m_splitSize;
		private DiskRequiredAction m_action;
		public DiskRequiredReason Reason
		{
			get
			{
				return this.m_reason;
			}
		}
		public AbstractFile ZipFile
		{
			get
			{
				return this.m_zipFile;
			}
			set
			{
				// A handler may swap the segment but not clear it, so ZipFile is non-null both
				// before and after the event.
				if (value == null)
				{
					throw new ArgumentNullException("value", "The next zip file segment cannot be null.");
				}
				this.m_zipFile = value;
			}
		}
		public int DiskNumber
		{
			get
			{
				return this.m_number;
			}
		}
		public long SplitSize
		{
			get
			{
				return this.m_splitSize;
			}
			set
			{
				// Zero is accepted; only negative sizes are rejected, as in the constructor.
				if (value < 0L)
				{
					ThrowException.ThrowArgumentOutOfRangeException("value", value, "The split size cannot be less than zero.");
				}
				this.m_splitSize = value;
			}
		}
		public DiskRequiredAction Action
		{
			get
			{
				return this.m_action;
			}
			set
			{
				// IsDefined rejects integers cast to the enum that match no declared member.
				if (!Enum.IsDefined(typeof(DiskRequiredAction), value))
				{
					throw new ArgumentException("Unknown action.", "value");
				}
				this.m_action = value;
			}
		}
		internal DiskRequiredEventArgs(DiskRequiredReason reason, AbstractFile zipFile, int diskNumber, long splitSize, DiskRequiredAction defaultAction)
		{
			if (!Enum.IsDefined(typeof(DiskRequiredReason), reason))
			{
				throw new ArgumentException("Unknown reason.", "reason");
			}
			if (zipFile == null)
			{
				throw new ArgumentNullException("zipFile");
			}
			// Disk numbers start at 1, so 0 or a negative number throws.
			if (diskNumber < 1)
			{
				ThrowException.ThrowArgumentOutOfRangeException("diskNumber", diskNumber, "The disk number cannot be less than 1.");
			}
			if (splitSize < 0L)
			{
				ThrowException.ThrowArgumentOutOfRangeException("splitSize", splitSize, "The split size cannot be less than zero.");
			}
			if (!Enum.IsDefined(typeof(DiskRequiredAction), defaultAction))
			{
				throw new ArgumentException("Unknown default action.", "defaultAction");
			}
			this.m_reason = reason;
			this.m_zipFile = zipFile;
			this.m_number = diskNumber;
			this.m_splitSize = splitSize;
			this.m_action = defaultAction;
		}
	}
}
