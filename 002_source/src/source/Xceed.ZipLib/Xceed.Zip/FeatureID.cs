/*
 * Numbers the optional archive features, such as Deflate64, Zip64, spanning, self-extraction,
 * extra headers, AES, BZip2 and PPMd, and uses 0 for none.
 */
namespace Xceed.Zip
{
	internal enum FeatureID
	{
		NoFeatureSpecified = 0,
		Deflate64 = 1,
		Zip64 = 2,
		Spanning = 3,
		Sfx = 4,
		ExtraHeaders = 5,
		WinZipAes = 6,
		BZip2_BWT = 7,
		PPMd = 8
	}
}
