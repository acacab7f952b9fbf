namespace Xceed.Compression.CompressionEngine.Managed
{
    /* Allowed flush values for deflate() and inflate() */
    internal enum FlushValue
    {
        Z_NO_FLUSH = 0,
        Z_PARTIAL_FLUSH = 1,   /* will be removed, use Z_SYNC_FLUSH instead */
        Z_SYNC_FLUSH = 2,
        Z_FULL_FLUSH = 3,
        Z_FINISH = 4
    }
}
