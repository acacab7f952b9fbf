/*
 * Wraps a PPMd Model as a Compressor. The constructor checks the PPMd license, validates the model
 * order and allocator size, then sets the model up for encoding. Each Compress call passes a chunk
 * through Model.Encode into a stream, and the array overload collects that stream into a byte
 * array. ComputePPMdOptions maps a CompressionLevel to the three settings, WritePPMdZipHeader
 * packs them into two bytes, and Dispose releases the model and clears the field.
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

    public class ManagedPPMdCompressor : Compressor, IDisposable
    {


        #region Private Fields

        /// <summary>
        /// Created and set up for encoding in the constructor, and released by Dispose(bool).
        /// </summary>
        private Model m_ppmd;

        #endregion Private Fields


        #region Public Constants

        public const byte MinModelOrder = 2;
        public const byte DefaultModelOrder = 8;
        public const byte MaxModelOrder = 16;

        public const int MinAllocatorSize = 1;
        /// <summary>
        /// The largest size, 256, minus 1 gives 255, which fills the 8 bits that WritePPMdZipHeader
        /// gives the allocator size. Likewise MaxModelOrder 16 minus 1 gives 15, which fills its 4
        /// bits.
        /// </summary>
        public const int MaxAllocatorSize = 256;
        public const byte DefaultAllocatorSize = 50;
        public const ModelRestorationMethod DefaultModelRestorationMethod = ModelRestorationMethod.Restart;

        public const int Signature = -2069057649; // 0x84ACAF8F
        public const char Variant = 'I';
        #endregion Public Constants

        #region Constructors

        public ManagedPPMdCompressor()
            : this( DefaultAllocatorSize, DefaultModelOrder, DefaultModelRestorationMethod ){}

        public ManagedPPMdCompressor( int allocatorSize, byte modelOrder, ModelRestorationMethod method )
        {
            // The license check runs before argument validation, so a missing PPMd license is
            // reported even when the arguments are also bad.
            Licenser.VerifyLicense( FeatureID.PPMd );

            if( modelOrder < MinModelOrder || modelOrder > MaxModelOrder )
            {
                ThrowException.ThrowArgumentOutOfRangeException( "modelOrder", modelOrder, string.Format( "Model order ({2}) must be between {0} and {1} inclusively", MinModelOrder, MaxModelOrder, modelOrder ) );
            }

            if( allocatorSize < MinAllocatorSize || allocatorSize > MaxAllocatorSize )
            {
                ThrowException.ThrowArgumentOutOfRangeException( "allocatorSize", allocatorSize, string.Format( "Allocator size ({2}) must be between {0} and {1} inclusively", MinAllocatorSize, MaxAllocatorSize, allocatorSize ) );
            }

            m_ppmd = new Model( allocatorSize );
            m_ppmd.InitializeEncode( modelOrder, method );
        }

        #endregion Constructors

        #region Public Methods

        public void Dispose()
        {
            this.Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Only the disposing path calls Model.Dispose. Both paths clear the field, so a second
        /// call does nothing.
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

        /// <summary>
        /// Levels at or below None get the minimum sizes. Other levels are clamped to Highest,
        /// shifted down by one and scaled linearly over one of two ranges, with the casts
        /// truncating. A level of value 6 in the first range gives a ratio of 5 / 5 = 1, an
        /// allocator of 49 + 1 = 50 and an order of 6 + 2 = 8. A level of value 7 in the second
        /// range gives a ratio of 6 / 8 = 0.75, an allocator of (int)(191.25 + 1) = 192 and an
        /// order of (byte)(10.5 + 2) = 12.
        /// </summary>
        public static void ComputePPMdOptions( CompressionLevel level, out int allocatorSize, out byte modelOrder, out ModelRestorationMethod method )
        {
            method = ModelRestorationMethod.Restart;

            if( level <= CompressionLevel.None )
            {
                allocatorSize = MinAllocatorSize;
                modelOrder = MinModelOrder;
                return;
            }
            if( level > CompressionLevel.Highest )
            {
                level = CompressionLevel.Highest;
            }

            double iLevel = ((double)level - 1);
            double iDiv;
            int iAllocRange, iAllocMin;
            byte iOrderRange, iOrderMin;

            if( level <= CompressionLevel.Level6 )
            {
                iDiv = 5.0;
                iAllocRange = 49;
                iAllocMin = 1;
                iOrderRange = 6;
                iOrderMin = 2;
            }
            else
            {
                iDiv = 8.0;
                iAllocRange = 255;
                iAllocMin = 1;
                iOrderRange = 14;
                iOrderMin = 2;
            }

            double iRatio = iLevel / iDiv;

            allocatorSize = (int)( iRatio * (double)(iAllocRange) + (double)iAllocMin );
            modelOrder = (byte)( iRatio * (double)(iOrderRange) + (double)iOrderMin );
        }

        // PPMd stores ModelOrder-1 and AllocSize-1 in the header
        public static void WritePPMdZipHeader( Stream stream, int allocatorSize, byte modelOrder, ModelRestorationMethod method )
        {
            modelOrder = (byte)( modelOrder - 1 );
            allocatorSize = allocatorSize - 1;
            // The low nibble holds order minus 1, and the high nibble holds the low four bits of
            // allocatorSize minus 1; the byte cast drops the rest. With order 8 and size 50, the
            // values become 7 and 49 (0x31), so this byte is 0x17.
            byte b = (byte)( ( allocatorSize << 4 ) | ( modelOrder ) );
            stream.WriteByte( b );
            // The high nibble is the restoration method, and the low nibble is the top four bits
            // of allocatorSize minus 1; for 49 that is 3.
            b = (byte)( ( ( (byte)method ) << 4 ) | ( ( allocatorSize >> 4 ) ) );
            stream.WriteByte( b );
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

            using( MemoryStream ms = new MemoryStream() )
            {
                // Compress.
                this.Compress( buffer, offset, count, endOfData, ms );

                long length = ms.Length;

                // The count is returned as an int, so larger output cannot be reported.
                if( length > int.MaxValue )
                    throw new OverflowException( "compressed size " + length + " > int.MaxValue" );

                ms.Close();

                // GetBuffer returns the stream's internal array, which can be longer than its
                // data. Only the first returned-length bytes are compressed output.
                compressed = ms.GetBuffer();
                return (int)length;
            }
        }

        public virtual void Compress( byte[] buffer, int offset, int count, bool endOfData, Stream compressed )
        {
            try
            {
                m_ppmd.Encode( compressed, buffer, offset, count, endOfData );
            }
            catch( CompressionException )
            {
                throw;
            }
            catch( Exception e )
            {
                // CompressionException and exceptions that ExceptionFilter passes keep their type;
                // anything else is wrapped in CompressionInternalException.
                if( ExceptionFilter.IsPublicException( e ) )
                    throw;

                throw new CompressionInternalException( e );
            }
        }

        #endregion Public Methods

    }
}
