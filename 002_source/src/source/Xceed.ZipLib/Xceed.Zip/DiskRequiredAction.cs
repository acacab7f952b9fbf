/*
 * Gives the two choices for a required disk: fail or continue.
 */
namespace Xceed.Zip
{
	public enum DiskRequiredAction
	{
		Fail,
		Continue
	}
}
