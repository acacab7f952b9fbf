using System.Runtime.InteropServices;

[ComVisible(false)]
internal class BufferUtils
{
}
