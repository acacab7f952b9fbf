/*
 * Defines an internal enum of three values, 0 through 2, hidden from COM.
 */
using System.Runtime.InteropServices;

[ComVisible(false)]
internal enum ESzSeek
{
    SZ_SEEK_SET = 0,
    SZ_SEEK_CUR = 1,
    SZ_SEEK_END = 2
}
