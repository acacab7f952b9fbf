/*
 * Chooses Compatible (1) or WinZipAes (2) encryption; no member is zero, so a default-initialized
 * value matches neither of them.
 */
namespace Xceed.Zip
{
	public enum EncryptionMethod : int
	{
		Compatible = 1,
		WinZipAes = 2
	}
}
