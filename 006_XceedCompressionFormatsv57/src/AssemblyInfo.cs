internal class _XceedVersionInfo
{
	public const string BaseVersion   = "5.7";
	public const string Version       = "5.7.15103.11190";
	public static readonly byte[] DMSMinVersion    = new byte[] {  5, 7};
	public static readonly byte[] UploadLatestVersion = new byte[] {  3, 1 };
	public static readonly byte[] UploadMinVersion    = new byte[] {  3, 1 };
}
