/*
 * Compression strategies, with the numeric values that zlib gives the same names.
 */
namespace Xceed.Compression.CompressionEngine.Managed
{
    /* compression strategy; see deflateInit2() */
    internal enum CompressionStrategy
    {
        Z_DEFAULT_STRATEGY = 0,
        Z_FILTERED = 1,
        Z_HUFFMAN_ONLY = 2
    }
}
