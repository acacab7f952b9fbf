/*
 * Decompresses PPMd data by passing each chunk to a Model set up for decoding with the allocator
 * size, model order and restoration method. The model buffers the input, writes what it can
 * decode, and reports when the end mark is decoded. Its unused byte count then becomes remaining.
 * ReadPPMdZipHeader parses the two header bytes of a zip item into the same three values the
 * constructor takes. Dispose disposes the model and drops it.
 */
using


System;

using
System.IO;

using
Xceed.Compression.PPMd;

using
Xceed.Utils.Exceptions;




namespace Xceed.Compression
{

    public class ManagedPPMdDecompressor : Decompressor, IDisposable
    {


        #region Private Fields

        private Model m_ppmd;

        #endregion Private Fields


        #region Public Constants

        // The signature and variant of the PPMd header written by PPMdCompressedStream.
        public const uint ExpectedSignature = 0x84ACAF8F;
        /// <summary>
        /// Matches the variant the compressor declares.
        /// </summary>
        public const char ExpectedVariant = ManagedPPMdCompressor.Variant;

        #endregion Public Constants

        #region Constructors

        /// <summary>
        /// Uses the compressor's default allocator size, model order and restoration method.
        /// </summary>
        public ManagedPPMdDecompressor()
            : this( ManagedPPMdCompressor.DefaultAllocatorSize, ManagedPPMdCompressor.DefaultModelOrder, ManagedPPMdCompressor.DefaultModelRestorationMethod ){}

        /// <summary>
        /// Both ranges come from the compressor's limits and are checked before the model is
        /// allocated.
        /// </summary>
        public ManagedPPMdDecompressor( int allocatorSize, byte modelOrder, ModelRestorationMethod method )
        {
            Licenser.VerifyLicense( FeatureID.PPMd );

            if( modelOrder < ManagedPPMdCompressor.MinModelOrder || modelOrder > ManagedPPMdCompressor.MaxModelOrder )
            {
                ThrowException.ThrowArgumentOutOfRangeException( "modelOrder", modelOrder, string.Format( "Model order ({2}) must be between {0} and {1} inclusively", ManagedPPMdCompressor.MinModelOrder, ManagedPPMdCompressor.MaxModelOrder, modelOrder ) );
            }

            if( allocatorSize < ManagedPPMdCompressor.MinAllocatorSize || allocatorSize > ManagedPPMdCompressor.MaxAllocatorSize )
            {
                ThrowException.ThrowArgumentOutOfRangeException( "allocatorSize", allocatorSize, string.Format( "Allocator size ({2}) must be between {0} and {1} inclusively", ManagedPPMdCompressor.MinAllocatorSize, ManagedPPMdCompressor.MaxAllocatorSize, allocatorSize ) );
            }

            m_ppmd = new Model( allocatorSize );
            // Sets the model up for decoding only.
            m_ppmd.InitializeDecode( modelOrder, method );
        }

        #endregion Constructors

        #region Public Methods

        public void Dispose()
        {
            this.Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Sets m_ppmd to null, so a second call does nothing. The model is disposed only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if( m_ppmd != null )
            {
                if( disposing )
                    m_ppmd.Dispose();

                m_ppmd = null;
            }
        }

        // Reads the two bytes of the PPMd header of a zip item, written by ManagedPPMdCompressor.WritePPMdZipHeader.
        // Returns false when the stream ends before them.
        public static bool ReadPPMdZipHeader( Stream stream, out int allocatorSize, out byte modelOrder, out ModelRestorationMethod method )
        {
            byte[] header = new byte[ 2 ];
            int readCount = 0;
            int read;

            // Loops because Stream.Read may return fewer bytes than asked; a 0 return means the
            // stream ended.
            while( readCount < header.Length && ( read = stream.Read( header, readCount, header.Length - readCount ) ) > 0 )
            {
                readCount += read;
            }

            // A short header gives zeros, the default method and false.
            if( readCount < header.Length )
            {
                allocatorSize = 0;
                modelOrder = 0;
                method = ManagedPPMdCompressor.DefaultModelRestorationMethod;
                return false;
            }

            // The low nibble of byte 0 is the order minus 1. The next 8 bits are the allocator
            // size minus 1, and the high nibble of byte 1 is the method. Example: bytes 0x75, 0x00
            // give order 6, allocator size 8 and method 0.
            modelOrder = (byte)( ( header[ 0 ] & 0x0F ) + 1 );
            allocatorSize = ( ( header[ 0 ] >> 4 ) | ( ( header[ 1 ] & 0x0F ) << 4 ) ) + 1;
            method = (ModelRestorationMethod)( header[ 1 ] >> 4 );
            return true;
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

            try
            {
                using( MemoryStream ms = new MemoryStream() )
                {
                    // Decode returns true once the end mark is decoded. Unused is the buffered
                    // input past it, handed back as remaining.
                    if( m_ppmd.Decode( buffer, offset, count, endOfData, ms ) )
                    {
                        endOfData = true;
                        remaining = m_ppmd.Unused;
                    }
                    else
                    {
                        remaining = 0;
                    }

                    // GetBuffer returns the stream's whole underlying array, which may be longer
                    // than its Length; only the returned count of bytes is valid.
                    decompressed = ms.GetBuffer();
                    return (int)ms.Length;
                }
            }
            catch( CompressionException )
            {
                throw;
            }
            catch( Exception e )
            {
                if( ExceptionFilter.IsPublicException( e ) )
                    throw;

                throw new CompressionInternalException( e );
            }
        }

        #endregion Public Methods

    }
}
