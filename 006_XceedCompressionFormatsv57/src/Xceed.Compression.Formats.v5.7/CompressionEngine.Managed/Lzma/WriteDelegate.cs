using System.Runtime.InteropServices;

// Writes size bytes of buf; returns the count written.
[ComVisible(false)]
internal unsafe delegate uint WriteDelegate(void* p, void* buf, uint size);
