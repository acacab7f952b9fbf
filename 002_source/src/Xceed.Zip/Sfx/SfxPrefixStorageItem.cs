/*
 * Represents a self-extracting prefix as a storage item pinned at offset 0 on disk 0 and flagged
 * as a prefix item. Both its size and its content come from the handler's SfxPrefix: WriteHeader
 * writes the prefix to the destination while breaks in the spanned stream are switched off, and
 * CurrentHeaderSize measures it by writing it again into a discarding stream. With no prefix, both
 * report zero bytes.
 */
using System;
using System.IO;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
    class SfxPrefixStorageItem : StorageItem
    {
        /// <summary>
        /// Offset and DiskNumber always read 0, and their setters ignore assigned values, so
        /// nothing can relocate this item.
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

        public ZipHandler Handler;

        public SfxPrefixStorageItem()
            : this( null as ZipHandler )
        {
        }

        public SfxPrefixStorageItem( ZipHandler handler )
            : base( new Key() )
        {
            if( handler == null )
                throw new ArgumentNullException( "handler" );

            Key key = (Key)this.Location;

            this.Handler = handler;
            this.State = StorageItemState.UpToDate;
        }

        /// <summary>
        /// The size is measured by writing into a PositionedStream over Stream.Null and taking the
        /// position difference; the result equals what WriteHeader emits only if the prefix writes
        /// the same bytes each time.
        /// </summary>
        public override long CurrentHeaderSize
        {
            get
            {
                Sfx.SfxPrefix sfxPrefix = this.Handler.SfxPrefix;

                if( sfxPrefix != null )
                {
                    long size = 0;
                    using( Stream nullStream = new PositionedStream( Stream.Null ) )
                    {
                        size = nullStream.Position;
                        sfxPrefix.WriteSfxPrefix( nullStream );
                        size = ( nullStream.Position - size );
                    }

                    return size;
                }

                return 0;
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

        /// <summary>
        /// Update in place is allowed only while the storage this item's key belongs to holds no
        /// items.
        /// </summary>
        public override bool AllowsUpdateInPlace
        {
            get
            {
                bool result = false;
                Utils.Storage.Storage storage = this.Location.Storage;

                if( storage.Items.Count == 0 )
                    result = true;

                return result;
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
        /// The prefix is never parsed back: ReadHeader throws, and SkipData reports zero data
        /// bytes.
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
            Sfx.SfxPrefix sfxPrefix = this.Handler.SfxPrefix;
            this.State = StorageItemState.UpToDate;

            if( sfxPrefix != null )
            {
                // An ISpannedStream must exist somewhere in dest's wrapper chain so that breaks
                // can be suspended; without one, WriteHeader throws before writing anything.
                ISpannedStream spannedStream = PassThroughStream.Find<ISpannedStream>( dest );

                if( spannedStream == null )
                    throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

                long size = 0;

                size = dest.Position;
                this.WriteSfxPrefix( sfxPrefix, spannedStream, dest );
                size = ( dest.Position - size );

                // The position difference computed above is replaced by CurrentHeaderSize, which
                // writes the prefix a second time into a null stream, so the returned count comes
                // from that measurement.
                size = this.CurrentHeaderSize;
                return size;
            }

            return 0;
        }

        private void WriteSfxPrefix( Sfx.SfxPrefix prefix, ISpannedStream spannedStream, Stream stream )
        {
            if( spannedStream == null )
                throw new ArgumentNullException( "zipStream" );

            if( stream == null )
                throw new ArgumentNullException( "stream" );

            if( !stream.CanWrite )
                throw new ArgumentException( "The stream must be writable.", "stream" );

            if( prefix == null )
                // Nothing to do.
                return;

            // AllowBreak is restored in the finally block even if writing throws, and it is set
            // back to true rather than to its earlier value.
            spannedStream.AllowBreak = false;

            try
            {
                prefix.WriteSfxPrefix( stream );
            }
            finally
            {
                spannedStream.AllowBreak = true;
            }
        }
    }
}
