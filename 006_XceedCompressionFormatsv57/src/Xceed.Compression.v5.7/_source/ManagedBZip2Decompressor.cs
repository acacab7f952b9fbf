using
System;

using
Xceed;

using
System.Collections;

using static
Xceed.Compression.CompressionEngine.Managed.BZLib;

using
Xceed.Utils.Exceptions;

namespace Xceed.Compression
{
  /// <summary>
  /// BZip2 decompressor that keeps one bz_stream across calls. The endOfData path ends the engine,
  /// after which the instance cannot decompress.
  /// </summary>
  internal class ManagedBZip2Decompressor : Decompressor
  {
    private bz_stream m_bzstream = null;
    byte[] m_decompressionBuffer = null;
    
    public ManagedBZip2Decompressor( char bSmallSig, bool small, int verbosity )
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );
      
      try
      {
        //allocate the stream
        m_bzstream = new bz_stream();

        //initialize the decompressor
        if( BZ2_bzDecompressInit( ref m_bzstream, verbosity, small, bSmallSig ) != BZReturnValue.BZ_OK )
        {
          string detail = String.Format( "Unable to initialize the managed BZip2 decompression engine. Verbosity: {0}. Small: {1}. SmallSig: {2}.", verbosity, small, bSmallSig);
          throw new CompressionException( detail );
        }
      }
      catch( CompressionException )
      {
        throw;
      }
      catch( Exception e )
      {
        if( ExceptionFilter.IsPublicException( e ) )
        {
          throw;
        }
        throw new CompressionInternalException( e );
      }
    }
    
    public ManagedBZip2Decompressor( char bSmallSig, bool small )
      : this( bSmallSig, small, 0 ) 
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );
    }
    
    public ManagedBZip2Decompressor( char bSmallSig )
      : this( bSmallSig, false, 0 ) 
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );
    }
    
    public ManagedBZip2Decompressor()
      : this( '\0', false, 0 ) 
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );
    }

    /// <summary>
    /// The stream formats read: BZip2, or BWT, which leaves out the "BZh" signature and the CRCs.
    /// </summary>
    public enum BlockAlgorithm
    {
      BZip2,
      BWT
    }

    public ManagedBZip2Decompressor( BlockAlgorithm algorithm )
      : this( ( algorithm == BlockAlgorithm.BWT ) ? '\x1' : '\0', false, 0 )
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );
    }
    
    public override int Decompress( byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining ) 
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );
      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter must be zero." );
      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
      if( count > buffer.Length - offset )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      // No need to call BZ2_bzDecompress if the buffer is empty and nothing has been decompressed yet
      if( ( count == 0 ) && ( m_bzstream.total_in == 0 ) )
      {
        endOfData = true;
        decompressed = new byte[ 0 ];
        remaining = 0;
        return 0;
      }

      int decompressedCount;
      
      try
      {
        //start off our decompression buffer sizing it to be 2x the size of
        //the compressed buffer
        int bufferLength = count * 2;
        m_bzstream.next_in = buffer;
        m_bzstream.next_in_index = (uint)offset;
        m_bzstream.avail_in = (uint)count;
        if( count == 0 )
        {
          bufferLength = 64 * 1024;
        }

        if( m_decompressionBuffer == null
          || m_decompressionBuffer.Length < bufferLength )
        {
          m_decompressionBuffer = new byte[ bufferLength ];
        }
        else
        {
          bufferLength = m_decompressionBuffer.Length;
        }

        m_bzstream.next_out = m_decompressionBuffer;
        m_bzstream.next_out_index = 0;
        m_bzstream.avail_out = (uint)bufferLength;

        // This call's output is counted as the growth of total_out from this point. Each pass
        // resumes writing after the bytes already produced.
        ulong lastTotalIn = m_bzstream.total_out;

        if( endOfData )
        {
          //it looks like the only way to decompress properly is by adding an extra empty
          //block at the end of the buffer
          //BZ2 will come back with a stream_end error after it has decompressed the whole
          //stream and will not be able to tell with just the compressed data buffer if 
          //there is more available or not
          byte[] expandedInputBuffer = new byte[ count + 1 ];

          if( count > 0 )
          {
            // Copy the original input buffer to the expanded input buffer.
            Array.Copy( buffer, offset, expandedInputBuffer, 0, count );
          }

          m_bzstream.next_in = expandedInputBuffer;
          m_bzstream.next_in_index = 0;
          m_bzstream.avail_in = (uint)( count + 1 );

          BZReturnValue status = BZ2_bzDecompress( ref m_bzstream );

          while( status == BZReturnValue.BZ_OK || status == BZReturnValue.BZ_OUTBUFF_FULL )
          {
            if( m_bzstream.total_out - lastTotalIn >= (ulong)bufferLength )
            {
              // The output buffer is full; make room before asking for more output
              bufferLength += ( bufferLength < 268435456 ) ? bufferLength : 134217728;
              byte[] incrementDecompressionBuffer = new byte[ bufferLength ];
              m_decompressionBuffer.CopyTo( incrementDecompressionBuffer, 0 );
              m_decompressionBuffer = incrementDecompressionBuffer;
            }

            m_bzstream.next_out = m_decompressionBuffer;
            m_bzstream.next_out_index = (uint)( m_bzstream.total_out - lastTotalIn );
            m_bzstream.avail_out = (uint)bufferLength - (uint)( m_bzstream.total_out - lastTotalIn );
            ulong total_out_after_decompress = m_bzstream.total_out;

            status = BZ2_bzDecompress( ref m_bzstream );

            // A pass that produces no output is treated as end of stream, which ends the loop.
            if( total_out_after_decompress == m_bzstream.total_out )
            {
              status = BZReturnValue.BZ_STREAM_END;
            }
            else // An output has been generated
            {
              if( m_bzstream.avail_in != 0 )
              {
                // The output buffer has been filled and there is more in the input buffer to uncompress
                bufferLength += ( bufferLength < 268435456 ) ? bufferLength : 134217728;
                byte[] incrementDecompressionBuffer = new byte[ bufferLength ];
                m_decompressionBuffer.CopyTo( incrementDecompressionBuffer, 0 );
                m_decompressionBuffer = incrementDecompressionBuffer;
              }
            }
          }

          // The engine is ended in both branches.
          if( status == BZReturnValue.BZ_STREAM_END )
          {
            decompressedCount = (int)( m_bzstream.total_out - lastTotalIn );
            BZ2_bzDecompressEnd( ref m_bzstream );
          }
          else
          {
            BZ2_bzDecompressEnd( ref m_bzstream );
            throw new CompressionException( "BZIP2: Expected end of stream not found" );
          }
        }
        else
        {
          //decompress until we run out of output buffer space or we don't know what's going on
          BZReturnValue status = BZReturnValue.BZ_OK;
          
          do
          {
            m_bzstream.next_out = m_decompressionBuffer;
            m_bzstream.next_out_index = (uint)( m_bzstream.total_out - lastTotalIn );
            m_bzstream.avail_out = (uint)bufferLength - (uint)( m_bzstream.total_out - lastTotalIn );

            status = BZ2_bzDecompress( ref m_bzstream );

            // The buffer grows whenever input is left after a pass, whether or not the output was
            // full.
            if( m_bzstream.avail_in != 0 )
            {
              // The output buffer has been filled and there is more in the input buffer to uncompress
              bufferLength += ( bufferLength < 268435456 ) ? bufferLength : 134217728;
              byte[] incrementDecompressionBuffer = new byte[ bufferLength ];
              m_decompressionBuffer.CopyTo( incrementDecompressionBuffer, 0 );
              m_decompressionBuffer = incrementDecompressionBuffer;
            }
          }
          while( m_bzstream.avail_out == 0 && m_bzstream.avail_in > 0 && status == BZReturnValue.BZ_OK );

          // BZ_OK means the stream may go on, so endOfData stays false and the caller supplies
          // more input. BZ_STREAM_END sets endOfData to true.
          if( status == BZReturnValue.BZ_OK )
          {
            //we don't know if we have decoded all of the bzip stream, so return the converted length
            decompressedCount = (int)( m_bzstream.total_out - lastTotalIn );
          }
          else
          {
            if( status == BZReturnValue.BZ_STREAM_END )
            {
              decompressedCount = (int)( m_bzstream.total_out - lastTotalIn );
              endOfData = true;
            }
            else
            {
              throw new CompressionException( "BZIP2: Expected end of stream not found" );
            }
          }
        }

        // Null when nothing was produced. Otherwise this is the reused internal buffer, valid only
        // up to the returned count.
        if( decompressedCount > 0 )
        {
          decompressed = m_decompressionBuffer;
        }
        else
        {
          decompressed = null;
        }

        // Unconsumed input bytes. In the endOfData path this is counted against the expanded
        // input, which includes the added byte.
        remaining = (int)m_bzstream.avail_in;
      }
      catch( CompressionException )
      {
        throw;
      }
      catch( Exception e )
      {
        if( ExceptionFilter.IsPublicException( e ) )
        {
          throw;
        }
        throw new CompressionInternalException( e );
      }

      return decompressedCount;
    }
  }
}
