using System;

namespace Xceed.Zip.ReaderWriter
{
    // The header of an item read by the ZipReader or written by the ZipWriter.
    // Unlike the headers of a ZipArchive, it is filled from the local header
    // as the archive streams by.
    internal class ReaderWriterItemInfo : ItemHeader
    {
        public ReaderWriterItemInfo( ExtraHeaderList extraHeaders )
            : base( string.Empty, extraHeaders )
        {
            this.Streaming = true;
        }

        public ReaderWriterItemInfo( ZipItemLocalHeader localHeader )
            : base( localHeader.FileName )
        {
            this.Streaming = true;
        }

        public static ExtraHeaderList AvailableExtraHeaders
        {
            get
            {
                return ZipHandler.AvailableExtraHeaders;
            }
        }
    }
}
