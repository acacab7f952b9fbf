/*
 * Declares delegate signatures for single-byte reads and writes, and for reading, seeking, looking
 * and skipping on streams, plus two classes that hold ReadDelegate and WriteDelegate fields. Most
 * signatures take raw pointers, so they are declared unsafe and any implementation must run in an
 * unsafe context.
 */
using System.Runtime.InteropServices;

[ComVisible(false)]
internal class IByteIn
{
    public unsafe delegate byte Read(void* p);
}

[ComVisible(false)]
internal class IByteOut
{
    public unsafe delegate void Write(void* p, byte b);
}

[ComVisible(false)]
internal class ISeqInStream
{
    public ReadDelegate Read;
}

[ComVisible(false)]
internal class ISeqOutStream
{
    public WriteDelegate Write;
}

[ComVisible(false)]
internal class ISeekInStream
{
    public unsafe delegate int Read(void* p, void* buf, uint* size);

    public unsafe delegate int Seek(void* p, long* pos, ESzSeek origin);
}

[ComVisible(false)]
internal class ILookInStream
{
    public unsafe delegate int Look(void* p, void** buf, uint* size);

    public unsafe delegate int Read(void* p, void* buf, uint* size);

    public unsafe delegate int Seek(void* p, long* pos, ESzSeek origin);

    public unsafe delegate int Skip(void* p, uint offset);
}
