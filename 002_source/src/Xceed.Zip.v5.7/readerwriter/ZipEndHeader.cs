/*
 * Holds the values of a zip archive's end-of-central-directory record, including the Zip64 end
 * record and locator, as internal fields that other reader/writer code fills and reads. Only the
 * archive comment is public.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipEndHeader
    {
        public ZipEndHeader()
        {
        }

        public ZipEndHeader( string zipComment )
        {
            this.ZipComment = zipComment;
        }

        public string ZipComment
        {
            get
            {
                return m_zipComment;
            }

            set
            {
                // The 65535 limit keeps the ushort cast below exact, since 65535 is
                // ushort.MaxValue, and m_zipCommentLength always matches the stored comment.
                if( value.Length > 65535 )
                    throw new ArgumentException( "The zip comment can not exceed 65535 characters." );
                m_zipCommentLength = (ushort) value.Length;
                m_zipComment = value;
            }
        }

        /// <summary>
        /// These are the ZIP format's record signatures for the Zip64 end record, the Zip64 locator
        /// and the classic end-of-central-directory record.
        /// </summary>
        internal const uint Zip64Signature = 0x06064b50;
        internal const uint Zip64LocatorSignature = 0x07064b50;
        internal const uint Signature = 0x06054b50;
        internal long m_currentOffset;
        internal uint m_currentDiskNumber = uint.MaxValue;
        internal uint m_centralDiskNumber = 0;
        internal ulong m_nbCentralOnCurrDisk = 0;
        internal ulong m_nbCentralHeaders = 0;
        internal ulong m_centralDirSize = 0;
        internal long m_centralDirOffset;
        internal ushort m_zipCommentLength = 0;
        internal string m_zipComment = string.Empty;
        internal uint m_zip64EndHeaderDisk;
        internal long m_zip64EndHeaderOffset;
    }
}
