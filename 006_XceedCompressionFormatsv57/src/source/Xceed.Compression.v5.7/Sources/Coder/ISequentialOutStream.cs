namespace Xceed.Compression.Coder
{
  /// <summary>
  /// The sequential output a coder writes its data to.
  /// </summary>
  internal interface ISequentialOutStream
  {
    /// <summary>
    /// Writes up to size bytes from data, setting processedSize to the count written.
    /// Returns 0 on success.
    /// </summary>
    unsafe int Write( void* data, uint size, uint* processedSize );
  }
}
