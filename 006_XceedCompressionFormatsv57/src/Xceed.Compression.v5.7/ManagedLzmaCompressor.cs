/*
 * Produces the zip form of LZMA data. The constructor writes a 4-byte header (the SDK version,
 * then the properties size as a little-endian 16-bit value) and the 5 coder property bytes to an
 * output stream. Each Compress call writes its input into the LzmaStream, which codes into that
 * same output; the call returns all bytes gathered so far and empties the output. The first call's
 * result therefore starts with the 9 header bytes. Once endOfData closes the coder, later calls
 * only return what is left in the output.
 */
using System;
using SharpCompress.Compressors.LZMA;
using Xceed.Compression.Coder;
using Xceed.Compression.LZMA;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression
{
  /// <summary>
  /// The LZMA compressor: the coding is done by SharpCompress's LzmaStream, preceded by the
  /// zip LZMA header.
  /// </summary>
  internal class ManagedLzmaCompressor : Compressor, IDisposable
  {
    // The LZMA SDK version written in the header.
    internal const byte VersionMajor = 9;
    internal const byte VersionMinor = 20;

    internal const int PropertiesSize = 5;

    public ManagedLzmaCompressor( CompressionLevel level, LZMAHeaderType headerType )
    {
      Licenser.VerifyLicense( FeatureID.LZMA );

      // The level is clamped to 0 through Highest.
      int value = Math.Max( 0, Math.Min( ( int )level, ( int )CompressionLevel.Highest ) );

      // The dictionary grows with the level as in the LZMA SDK (64 KB at level 1), up to 16 MB.
      int dictionarySize = ( value <= 5 ) ? ( 1 << ( value * 2 + 14 ) ) : ( 1 << 24 );
      // From level 7 up, the coder uses 64 fast bytes instead of 32.
      int numFastBytes = ( value < 7 ) ? 32 : 64;

      try
      {
        m_output = new CoderOutputStream( 65536 );
        // The first argument asks for an end marker, for every header type but Headerless.
        m_lzma = new LzmaStream( new LzmaEncoderProperties( headerType != LZMAHeaderType.Headerless, dictionarySize, numFastBytes ), false, m_output );

        m_output.WriteByte( VersionMajor );
        m_output.WriteByte( VersionMinor );
        // The properties size as two little-endian bytes, 5 then 0, which the decompressor checks.
        m_output.WriteByte( ( byte )PropertiesSize );
        m_output.WriteByte( 0 );
        m_output.Write( m_lzma.Properties, 0, PropertiesSize );
      }
      catch( Exception e )
      {
        if( ExceptionFilter.IsPublicException( e ) )
          throw;

        throw new CompressionInternalException( e );
      }
    }

    public override int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );
      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );
      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
      if( count > buffer.Length - offset )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      try
      {
        if( m_lzma != null )
        {
          if( count > 0 )
            m_lzma.Write( buffer, offset, count );

          if( endOfData )
          {
            // Closing the LzmaStream flushes the coder (and writes the end marker if asked).
            m_lzma.Dispose();
            m_lzma = null;
          }
        }

        // The count is read before the output is emptied, so it covers exactly the bytes returned
        // in compressed.
        int compressedCount = ( int )m_output.Length;

        compressed = m_output.ToArray();
        m_output.SetLength( 0 );

        return compressedCount;
      }
      catch( Exception e )
      {
        if( ExceptionFilter.IsPublicException( e ) )
          throw;

        throw new CompressionInternalException( e );
      }
    }

    /// <summary>
    /// Only drops the references; the coder is not closed here, so data not ended through endOfData
    /// is not flushed.
    /// </summary>
    public void Dispose()
    {
      m_lzma = null;
      m_output = null;
    }

    private LzmaStream m_lzma;
    private CoderOutputStream m_output;
  }
}
