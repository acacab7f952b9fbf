/*
 * Sets when Unicode is used: always, or only for text that has non-ASCII characters.
 */
namespace Xceed.Zip
{
	public enum UnicodeUsagePolicy
	{
		Always,
		NonASCIIOnly
	}
}
