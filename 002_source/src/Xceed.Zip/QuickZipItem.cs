/*
 * Read-only view of one file inside a zip archive, as returned by QuickZip.GetZipContents. Each
 * property reads the wrapped ZippedFile held by the base class, except CompressionRatio, which is
 * derived from the sizes.
 */
using System;

namespace Xceed.Zip
{
    public class QuickZipItem : Xceed.FileSystem.Quick.AbstractQuickActionItem
    {
        /// <summary>
        /// The base constructor receives the file before the null check runs, so a null argument
        /// still ends in ArgumentNullException here.
        /// </summary>
        internal QuickZipItem(ZippedFile zippedFile)
          : base((Xceed.FileSystem.AbstractFile)zippedFile)
        {
            if (zippedFile == null)
                throw new ArgumentNullException(nameof(zippedFile));
        }

        public long CompressedSize
        {
            get
            {
                return ((ZippedFile)this.m_abstractFile).CompressedSize;
            }
        }

        /// <summary>
        /// Percentage saved by compression, from 0 to 100; zero when the file is empty or did not
        /// shrink.
        /// </summary>
        public byte CompressionRatio
        {
            get
            {
                if (this.Size == 0L || this.CompressedSize >= this.Size)
                    return 0;
                // For example Size 1000 and CompressedSize 250 give 750 * 100 / 1000 = 75; the
                // earlier guard keeps the result within byte range.
                return checked((byte)((this.Size - this.CompressedSize) * 100L / this.Size));
            }
        }

        public int Crc32
        {
            get
            {
                return ((ZippedFile)this.m_abstractFile).Crc32;
            }
        }

        public Xceed.Compression.CompressionMethod CompressionMethod
        {
            get
            {
                return ((ZippedFile)this.m_abstractFile).CompressionMethod;
            }
        }

        public bool Encrypted
        {
            get
            {
                return ((ZippedFile)this.m_abstractFile).Encrypted;
            }
        }

        public EncryptionMethod EncryptionMethod
        {
            get
            {
                return ((ZippedFile)this.m_abstractFile).EncryptionMethod;
            }
        }

        public int EncryptionStrength
        {
            get
            {
                return ((ZippedFile)this.m_abstractFile).EncryptionStrength;
            }
        }

        public string Comment
        {
            get
            {
                return ((ZippedFile)this.m_abstractFile).Comment;
            }
        }
    }
}
