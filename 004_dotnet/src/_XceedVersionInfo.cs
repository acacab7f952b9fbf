/// <summary>
/// Holds fixed version data: a base version string, a full version string, and three two-byte
/// arrays of version numbers.
/// </summary>
internal class _XceedVersionInfo
{
  #region Data

  public const string BaseVersion = "5.7";
  public const string Version = "5.7.15103.11190";

  public static readonly byte[] DMSMinVersion = { 5, 7 };

  public static readonly byte[] UploadLatestVersion = { 3, 1 };

  public static readonly byte[] UploadMinVersion = { 3, 1 };

  #endregion Data
}
