/*
 * A list of extra-field handlers whose Find returns the first handler with a given signature, or
 * null when none matches.
 */
using System.Collections.Generic;

namespace Xceed.Zip
{
	internal class ExtraHeaderList : List<ExtraHeader>
	{
		internal ExtraHeaderList()
		{
		}

		internal ExtraHeaderList(ExtraHeaderList template) : base(template)
		{
		}

		public ExtraHeader Find(short signature)
		{
			foreach (ExtraHeader current in this)
			{
				if (current.Signature == signature)
				{
					return current;
				}
			}
			return null;
		}
	}
}
