/*
 * Holds a processed count and a total and derives a whole percentage from them. A zero total or a
 * processed count at or above the total gives 100; otherwise 250 of 1000 gives 25.
 */
using IO = System.IO;
using System.Security.Permissions;

namespace Xceed.FileSystem
{
	/// <summary>Indicates to the user how a processing is going on.</summary>
	public class ProgressionInfo
	{
		public ProgressionInfo()
		{
		}

		public long Processed
		{
			get
			{
				return m_processed;
			}

			set
			{
				m_processed = value;
			}
		}

		public long Total
		{
			get
			{
				return m_total;
			}

			set
			{
				m_total = value;
			}
		}

		public byte Percent
		{
			get
			{
				if( this.m_total == 0 )
					return 100;

				if( this.m_processed >= this.m_total )
					return 100;

				return checked( (byte)( ( this.m_processed * 100 ) / this.m_total ) );
			}
		}

		protected long m_processed;
		protected long m_total;
	}
}
