/*
 * Chooses between Standard and Unicode text encoding.
 */
namespace Xceed.Zip
{
	public enum TextEncoding
	{
		Standard,
		Unicode
	}
}
