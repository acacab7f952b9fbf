/*
 * Pairs a seekable input stream with a 16 KB buffer, position and size counters, and an
 * ILookInStream.
 */
using System.Runtime.CompilerServices;

internal class CLookToRead
{
    public ISeekInStream realStream;
    public uint pos;
    public uint size;
    public byte[] buf;
    public readonly ILookInStream s = new ILookInStream();

    public CLookToRead()
    {
        this.buf = new byte[0x4000];
    }
}
