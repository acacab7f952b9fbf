using Xceed.Compression.CompressionEngine.Managed;

namespace Xceed.Compression
{
  /// <summary>
  /// Decompresses Deflate64 data: a 64K window, the distance codes 30 and 31, and length code 285
  /// as a base length of 3 with 16 extra bits.
  /// </summary>
  internal class ManagedDeflate64Decompressor : ManagedDeflateDecompressor
  {
    public ManagedDeflate64Decompressor( bool useZlibHeaders, bool enforceFormatIntegrity )
      : base( useZlibHeaders, enforceFormatIntegrity, ( int )XZLib.Constant.Z_DEFLATED64, ( int )XZLib.Constant.MAX_WBITS64, FeatureID.Deflate64 )
    {
    }
  }
}
