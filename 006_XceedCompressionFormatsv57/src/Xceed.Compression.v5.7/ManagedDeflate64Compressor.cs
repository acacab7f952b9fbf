using Xceed.Compression.CompressionEngine.Managed;

namespace Xceed.Compression
{
  /// <summary>
  /// Compresses data with the Deflate64 method: a 64K window, the distance codes 30 and 31,
  /// and match lengths up to 65538 with length code 285.
  /// </summary>
  internal class ManagedDeflate64Compressor : ManagedDeflateCompressor
  {
    public ManagedDeflate64Compressor( int compressionLevel, bool useZlibHeaders )
      : base( compressionLevel, useZlibHeaders, ( int )XZLib.Constant.Z_DEFLATED64, ( int )XZLib.Constant.MAX_WBITS64, FeatureID.Deflate64 )
    {
    }
  }
}
