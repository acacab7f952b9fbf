/*
 * Chooses how split archive parts are named: None, or one of three named schemes.
 */
namespace Xceed.Zip
{
    public enum SplitNameFormat
    {
        None,
        XceedZipActiveX,
        PkZip,
        WinZip
    }
}
