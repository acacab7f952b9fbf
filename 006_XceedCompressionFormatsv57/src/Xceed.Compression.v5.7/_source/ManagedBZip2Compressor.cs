/*
 * Drives the managed BZLib engine as a Compressor, using one bz_stream per instance that the
 * constructor initializes after the BZip2/BWT license check. Compress sets the caller's chunk as
 * input and calls BZ2_bzCompress into a reusable output buffer that grows in 64 KB steps. The
 * action depends on the arguments: run for data, flush for an empty non-final chunk, and finish
 * when endOfData is set, which also ends the stream. Output is counted as the growth of total_out
 * during the call, and the buffer handed back is the instance's own, reused on the next call.
 */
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
  internal class ManagedBZip2Compressor : Compressor
  {
    /// <summary>
    /// Initialized once in the constructor. After a finishing call, BZ2_bzCompressEnd has run on
    /// it.
    /// </summary>
    private bz_stream m_bzstream = null;
    /// <summary>
    /// Grows but never shrinks. It is handed to callers as compressed, so the next call overwrites
    /// it, and only the returned count of leading bytes is valid.
    /// </summary>
    private byte[] m_compressionBuffer = null;
    /// <summary>
    /// Set when an empty non-final call flushed the stream, and cleared by any later non-final
    /// call. Repeated empty calls after a flush therefore return nothing without calling the
    /// engine.
    /// </summary>
    private bool m_flushCalled = false;

    public ManagedBZip2Compressor( int compressionLevel, char bSmallSig, int workFactor, int verbosity )
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );

      try
      {
        //allocate the stream
        m_bzstream = new bz_stream();

        //initialize the compressor
        if( BZ2_bzCompressInit( ref m_bzstream, compressionLevel, verbosity, workFactor, bSmallSig ) != BZReturnValue.BZ_OK )
        {
          // A non-OK result from initialization becomes a CompressionException listing all four
          // settings. The catch below rethrows it unchanged.
          string detail = String.Format( "Unable to initialize the managed BZip2 compression engine. Level: {0}. Verbosity: {1}. WorkFactor: {2}. SmallSig: {3}.", compressionLevel, verbosity, workFactor, bSmallSig );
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

    /// <summary>
    /// The shorter constructors fill verbosity and work factor with 0 and bSmallSig with '\0'.
    /// </summary>
    public ManagedBZip2Compressor( int compressionLevel, char bSmallSig, int workFactor )
      : this( compressionLevel, bSmallSig, workFactor, 0 ) 
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );  
    }

    public ManagedBZip2Compressor( int compressionLevel, char bSmallSig )
      : this( compressionLevel, bSmallSig, 0, 0 )
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );  
    }

    public ManagedBZip2Compressor( int compressionLevel )
      : this( compressionLevel, '\0', 0, 0 ) 
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );  
    }

    /// <summary>
    /// The stream formats written: BZip2, or BWT, which leaves out the "BZh" signature and the CRCs.
    /// </summary>
    public enum BlockAlgorithm
    {
      BZip2,
      BWT
    }

    /// <summary>
    /// BWT is passed to the engine as bSmallSig '\x1', and BZip2 as '\0'.
    /// </summary>
    public ManagedBZip2Compressor( int compressionLevel, BlockAlgorithm algorithm )
      : this( compressionLevel, ( algorithm == BlockAlgorithm.BWT ) ? '\x1' : '\0', 0, 0 )
    {
      Licenser.VerifyLicense( FeatureID.BZip2_BWT );
    }

    public override int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );
      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter must be zero." );
      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
      if( count > buffer.Length - offset )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      int compressedCount;

      try
      {
        int bufferLength = 0;

        // No need to call BZ2_bzCompress if the buffer is empty, and Flush & Finish have been called before
        if( ( count == 0 ) && m_flushCalled && ( endOfData == false ) )
        {
          compressed = new byte[ 0 ];
          return 0;
        }

        //estimate the length of the compressed buffer
        if( count > 0 )
        {
          // Starting output size for this chunk; for example, a 9000-byte chunk gives 9000 + 1000
          // + 12 = 10012 bytes.
          bufferLength = count + ( count / 9 ) + 12;

          m_bzstream.next_in = buffer;
          m_bzstream.next_in_index = (uint)offset;
          m_bzstream.avail_in = (uint)count;
        }
        else
        {
          bufferLength = 64 * 1024; //set to 64k so it stays under queue limit size

          m_bzstream.next_in = null;
          m_bzstream.next_in_index = 0;
          m_bzstream.avail_in = 0;
        }

        // An existing buffer that is already large enough is kept, and its whole length is used as
        // the capacity.
        if( m_compressionBuffer == null
          || m_compressionBuffer.Length < bufferLength )
        {
          m_compressionBuffer = new byte[ bufferLength ];
        }
        else
        {
          bufferLength = m_compressionBuffer.Length;
        }

        // Snapshot of total_out. The buffer is filled from index 0 on every call, so write
        // positions and the output count for this call are measured from this value.
        ulong lastTotalOut = m_bzstream.total_out;
        BZReturnValue status = BZReturnValue.BZ_FINISH_OK;

        if( endOfData )
        {
          // End of stream
          do
          {
            // The size grows before every pass, so even the first BZ_FINISH call has 64 KB more
            // room than the estimate. The copy keeps the bytes already written in this call.
            bufferLength += 64 * 1024;

            // Resize the buffer if needed
            if( m_compressionBuffer.Length < bufferLength )
            {
              byte[] incrementCompressionBuffer = new byte[ bufferLength ];
              m_compressionBuffer.CopyTo( incrementCompressionBuffer, 0 );
              m_compressionBuffer = incrementCompressionBuffer;
            }

            m_bzstream.next_out = m_compressionBuffer;
            // Resumes writing after the bytes this call has already produced, and gives the rest
            // of the buffer as avail_out.
            m_bzstream.next_out_index = (uint)( m_bzstream.total_out - lastTotalOut );
            m_bzstream.avail_out = (uint)bufferLength - (uint)( m_bzstream.total_out - lastTotalOut );

            status = BZ2_bzCompress( ref m_bzstream, BZActions.BZ_FINISH );
          }
          while( status == BZReturnValue.BZ_FINISH_OK );

          if( status == BZReturnValue.BZ_STREAM_END )
          {
            compressedCount = (int)( m_bzstream.total_out - lastTotalOut );
            // Ends the engine stream, so this instance cannot compress any further data.
            BZ2_bzCompressEnd( ref m_bzstream );
          }
          else
          {
            BZ2_bzCompressEnd( ref m_bzstream );
            if( status == BZReturnValue.BZ_FINISH_OK )
            {
              throw new CompressionException( "BZIP2: Out of compressor buffer" );
            }
            else
            {
              throw new CompressionException( "BZIP2: Expected end of stream not found" );
            }
          }
        }
        else
        {
          BZActions action = BZActions.BZ_RUN;
          m_flushCalled = false;

          // An empty non-final chunk asks the engine to flush everything it holds so far.
          if( count == 0 )
          {
            m_flushCalled = true;
            action = BZActions.BZ_FLUSH;
          }

          do
          {
            //run the compressor until it says its done
            m_bzstream.next_out = m_compressionBuffer;
            m_bzstream.next_out_index = (uint)( m_bzstream.total_out - lastTotalOut );
            m_bzstream.avail_out = (uint)bufferLength - (uint)( m_bzstream.total_out - lastTotalOut );

            status = BZ2_bzCompress( ref m_bzstream, action );

            // The buffer grows only when the output filled up while input remains or a flush is
            // still in progress. The loop condition below repeats on the same cases.
            if( m_bzstream.avail_out == 0 && ( m_bzstream.avail_in != 0 || status == BZReturnValue.BZ_FLUSH_OK ) )
            {
              bufferLength += 64 * 1024;

              // Resize the buffer if needed
              if( m_compressionBuffer.Length < bufferLength )
              {
                byte[] incrementCompressionBuffer = new byte[ bufferLength ];
                m_compressionBuffer.CopyTo( incrementCompressionBuffer, 0 );
                m_compressionBuffer = incrementCompressionBuffer;
              }
            }
          }
          while( ( m_bzstream.avail_out == 0 && m_bzstream.avail_in != 0 ) || BZReturnValue.BZ_FLUSH_OK == status );

          // Any other status is reported as a CompressionException.
          if( status == BZReturnValue.BZ_RUN_OK || status == BZReturnValue.BZ_FLUSH_OK )
          {
            compressedCount = (int)( m_bzstream.total_out - lastTotalOut );
          }
          else
          {
            throw new CompressionException( "BZIP2: Expected end of stream not found" );
          }
        }

        // The shared buffer is returned directly, not a copy.
        compressed = m_compressionBuffer;
        return compressedCount;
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
  }
}
