/*
 * Represents the four-byte spanning signature as a prefix item pinned to offset 0 on disk 0,
 * always in the UpToDate state and written without reading anything back.
 */
using System;
using System.IO;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
    class SpanningHeaderStorageItem : StorageItem
    {
        /// <summary>
        /// BitConverter uses the machine's byte order, so on little-endian hardware this value is
        /// written as 0x50 0x4B 0x07 0x08.
        /// </summary>
        public const UInt32 SpanningSignature = 0x08074B50;

        /// <summary>
        /// Offset and DiskNumber always read 0, and their setters ignore assigned values.
        /// </summary>
        private class Key : StorageKey
        {
            public override long Offset
            {
                get
                {
                    return 0;
                }
                set
                {
                }
            }

            public override uint DiskNumber
            {
                get
                {
                    return 0;
                }

                set
                {
                }
            }
        }

        public SpanningHeaderStorageItem()
            : base( new Key() )
        {
            State = StorageItemState.UpToDate;
        }

        /// <summary>
        /// This returns 4, the same count WriteHeader writes, which keeps the size check in
        /// StorageItem.WriteHeader(dest, size) from throwing during an update in place.
        /// </summary>
        public override long CurrentHeaderSize
        {
            get
            {
                return sizeof( UInt32 );
            }
        }

        public override string FullName
        {
            get
            {
                return string.Empty;
            }
            set
            {
            }
        }

        public override bool RequiresUpdateOnMove
        {
            get
            {
                return false;
            }
        }

        public override bool AllowsUpdateInPlace
        {
            get
            {
                return true;
            }
        }

        public override bool IsPrefixItem
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The signature is never read back through this item: ReadHeader throws, and SkipData
        /// reports no data.
        /// </summary>
        public override long ReadHeader( ReadItemsSession session, Stream source )
        {
            throw new NotSupportedException();
        }

        public override long SkipData( ReadItemsSession session, Stream source )
        {
            return 0;
        }

        public override long WriteHeader( Stream dest )
        {
            byte[] buffer = BitConverter.GetBytes( SpanningSignature );
            dest.Write( buffer, 0, buffer.Length );
            this.State = StorageItemState.UpToDate;

            return buffer.Length;
        }
    }
}
