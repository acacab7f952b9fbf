using System.Runtime.InteropServices;

// Reads up to *size bytes into buf; *size is set to the count read (0 at the end of the stream).
[ComVisible(false)]
internal unsafe delegate int ReadDelegate(void* p, void* buf, uint* size);
