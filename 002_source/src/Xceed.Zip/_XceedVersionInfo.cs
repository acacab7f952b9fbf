using System;

internal class _XceedVersionInfo
{
    public const string Version = "5.7.15103.11190";
    public const string BaseVersion = "5.7";
    // Update verification mechanism
    public static readonly byte[] DMSMinVersion = new byte[] { 5, 7 };	// Minimum DMS version
    public static readonly byte[] UploadLatestVersion = new byte[] { 3, 1 };	// Version that contains the newer update message format
    public static readonly byte[] UploadMinVersion = new byte[] { 3, 1 };	// Minimum version that supports upload HTTP redirects
}
