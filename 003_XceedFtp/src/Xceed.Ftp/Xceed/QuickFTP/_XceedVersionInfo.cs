/// <summary>
/// Holds version strings as constants and version byte pairs as static readonly arrays, whose
/// elements can still be changed.
/// </summary>
internal class _XceedVersionInfo
{
  public const string BaseVersion = "5.7";
  public const string Version = "5.7.15103.11190";

  public static readonly byte[] DMSMinVersion    = new byte[]{ (byte)5, (byte)7 };

  public static readonly byte[] UploadLatestVersion = new byte[]{ (byte)3, (byte)1 };
  public static readonly byte[] UploadMinVersion    = new byte[]{ (byte)3, (byte)1 };
}
