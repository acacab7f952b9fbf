using System.Runtime.InteropServices;

[ComVisible(false)]
internal class BufferUtils
{
    // Copies count bytes from src to dest, from destOffset on.
    public static unsafe void memcpy(byte[] dest, int destOffset, void* src, uint count)
    {
        // The caller must ensure src has count readable bytes and dest has room for count bytes
        // from destOffset on.
        Marshal.Copy((System.IntPtr)src, dest, destOffset, (int)count);
    }
}
