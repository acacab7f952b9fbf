using System;
using System.IO;
using SharpCompress.Compressors.PPMd;
using Xceed.Compression.Coder;

namespace Xceed.Compression.PPMd
{
  /// <summary>
  /// A PPMd variant I (revision 1) model, the coding of the PPMd zip method. The coding is
  /// done by SharpCompress's PpmdStream; the model feeds it the data as the compressor and
  /// decompressor get it.
  /// </summary>
  internal class Model : IDisposable
  {
    // The most compressed bytes one decoded byte can take: a normalization of the range
    // decoder (4 bytes at most) for the symbol and for each escape to a shorter context.
    private const int MaxInputPerSymbol = 4 * ( ManagedPPMdCompressor.MaxModelOrder + 2 );

    // The range decoder may read a few bytes past the end of the data when it ends.
    private const int MaxOverrun = 4;

    public Model( int allocatorSize )
    {
      m_allocatorSize = allocatorSize;
    }

    public void InitializeEncode( byte modelOrder, ModelRestorationMethod method )
    {
      m_encoded = new MemoryStream();
      m_stream = new PpmdStream( this.CreateProperties( modelOrder, method ), m_encoded, true );
    }

    public void InitializeDecode( byte modelOrder, ModelRestorationMethod method )
    {
      m_properties = this.CreateProperties( modelOrder, method );
      m_input = new CoderInputStream();
      m_decoded = new byte[ 65536 ];
    }

    /// <summary>
    /// Codes count bytes of buffer and writes the coded bytes to compressed. With endOfData,
    /// the end mark follows and the coding ends.
    /// </summary>
    public void Encode( Stream compressed, byte[] buffer, int offset, int count, bool endOfData )
    {
      if( m_stream == null )
        return;

      if( count > 0 )
        m_stream.Write( buffer, offset, count );

      if( endOfData )
      {
        // Closing the PpmdStream codes the end mark and flushes the range coder.
        m_stream.Dispose();
        m_stream = null;
      }

      if( m_encoded.Length > 0 )
      {
        compressed.Write( m_encoded.GetBuffer(), 0, ( int )m_encoded.Length );
        m_encoded.SetLength( 0 );
      }
    }

    /// <summary>
    /// Takes count coded bytes of buffer and writes to decompressed all that can be decoded
    /// from the bytes given so far. Until endOfData, the last bytes given wait for the next
    /// ones, since a symbol may need more. Returns true once the end mark is decoded.
    /// </summary>
    public bool Decode( byte[] buffer, int offset, int count, bool endOfData, Stream decompressed )
    {
      if( m_ended )
        return true;

      m_input.Append( buffer, offset, count );

      if( m_stream == null )
      {
        if( endOfData && m_input.Available == 0 )
        {
          m_ended = true;
          return true;
        }

        if( !endOfData && m_input.Available < 4 + MaxInputPerSymbol )
          return false;

        m_stream = new PpmdStream( m_properties, m_input, false );
      }

      while( true )
      {
        int wanted = m_decoded.Length;

        if( !endOfData )
        {
          wanted = Math.Min( wanted, ( m_input.Available - MaxInputPerSymbol ) / MaxInputPerSymbol );

          if( wanted <= 0 )
            return false;
        }

        int decodedCount;

        try
        {
          decodedCount = m_stream.Read( m_decoded, 0, wanted );
        }
        catch( Exception e )
        {
          // Past the end of the input, the decoder only meets garbage.
          if( m_input.Overrun == 0 )
            throw;

          throw new CompressionException( "The PPMd data ends before its end mark.", e );
        }

        if( m_input.Overrun > MaxOverrun )
          throw new CompressionException( "The PPMd data ends before its end mark." );

        decompressed.Write( m_decoded, 0, decodedCount );

        if( decodedCount < wanted )
        {
          m_ended = true;
          return true;
        }
      }
    }

    /// <summary>
    /// Gets the number of coded bytes given to Decode that follow the end mark.
    /// </summary>
    public int Unused
    {
      get
      {
        return ( m_input == null ) ? 0 : m_input.Available;
      }
    }

    public void Dispose()
    {
      if( m_stream != null && m_encoded == null )
        m_stream.Dispose();

      m_stream = null;
      m_encoded = null;
      m_input = null;
    }

    // The two bytes of the zip PPMd header: order - 1, allocator size in MB - 1, and the method.
    private PpmdProperties CreateProperties( byte modelOrder, ModelRestorationMethod method )
    {
      int value = ( modelOrder - 1 ) | ( ( m_allocatorSize - 1 ) << 4 ) | ( ( int )method << 12 );

      return new PpmdProperties( new byte[] { ( byte )value, ( byte )( value >> 8 ) } );
    }

    private int m_allocatorSize;
    private PpmdProperties m_properties;
    private PpmdStream m_stream;
    private MemoryStream m_encoded;
    private CoderInputStream m_input;
    private byte[] m_decoded;
    private bool m_ended;
  }
}
