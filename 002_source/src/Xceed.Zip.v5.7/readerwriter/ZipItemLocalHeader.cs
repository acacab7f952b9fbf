/*
 * Describes one entry's local header for the streaming reader/writer: its name, compression method
 * and level, encryption, comment, timestamp and an optional uncompressed size. Public constructors
 * chain down to the five-argument one, filling in Deflated, Normal, Compatible encryption and an
 * empty password. The internal constructor instead copies values from a ReaderWriterItemInfo
 * through Initialize, mapping the zip compression enum onto CompressionMethod. The FileName setter
 * stores names with exactly one leading directory separator.
 */
using System;
using System.IO;
using Xceed.Compression;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipItemLocalHeader
    {
        public ZipItemLocalHeader()
            : this( string.Empty )
        {
        }

        public ZipItemLocalHeader( string fileName )
            : this( fileName, CompressionMethod.Deflated, CompressionLevel.Normal )
        {
        }

        public ZipItemLocalHeader( string fileName, CompressionMethod compressionMethod, CompressionLevel compressionLevel )
            : this( fileName, compressionMethod, compressionLevel, EncryptionMethod.Compatible, string.Empty )
        {
        }

        public ZipItemLocalHeader( string fileName, CompressionMethod compressionMethod, CompressionLevel compressionLevel, EncryptionMethod encryptionMethod, string encryptionPassword )
        {
            m_fileName = fileName;
            m_compressionMethod = compressionMethod;
            m_compressionLevel = compressionLevel;
            m_encryptionMethod = encryptionMethod;
            m_encryptionPassword = encryptionPassword;
            m_comment = string.Empty;
            // DateTime.Today gives today's date at midnight, not the current time of day.
            m_lastWriteDateTime = DateTime.Today;

            // A null or empty name skips the setter's validation and stays as stored above, so the
            // parameterless constructor leaves an empty name without a separator. A non-empty name
            // is normalised by FileName, which overwrites the raw value.
            if( !string.IsNullOrEmpty( fileName ) )
                this.FileName = fileName;
        }

        internal ZipItemLocalHeader( ReaderWriterItemInfo streamingInfo )
        {
            Initialize( streamingInfo );
        }

        /// <summary>
        /// Initialize copies the name raw instead of going through FileName, so no separator is
        /// added. It never sets m_encryptionPassword, so on the internal constructor path the
        /// password stays null.
        /// </summary>
        internal void Initialize( ReaderWriterItemInfo streamingInfo )
        {
            m_fileName = streamingInfo.FileName;
            m_compressionLevel = streamingInfo.CompressionLevel;
            switch( streamingInfo.CompressionMethod )
            {
                case ZipCompressionMethod.Stored:
                    m_compressionMethod = CompressionMethod.Stored;
                    break;

                case ZipCompressionMethod.Deflated:
                    m_compressionMethod = CompressionMethod.Deflated;
                    break;

                case ZipCompressionMethod.Deflated64:
                    m_compressionMethod = CompressionMethod.Deflated64;
                    break;

                case ZipCompressionMethod.BZip2:
                    m_compressionMethod = CompressionMethod.BZip2;
                    break;

                case ZipCompressionMethod.BWT:
                    m_compressionMethod = CompressionMethod.BWT;
                    break;

                case ZipCompressionMethod.PPMd:
                    m_compressionMethod = CompressionMethod.PPMd;
                    break;

                case ZipCompressionMethod.LZMA:
                    m_compressionMethod = CompressionMethod.LZMA;
                    break;

                default:
                    string name = null;
                    // The name is looked up in CompressionMethod, not ZipCompressionMethod; when
                    // no member has that numeric value, GetName returns null and the message falls
                    // back to the value's ToString.
                    name = Enum.GetName( typeof( CompressionMethod ), streamingInfo.CompressionMethod );
                    throw new ZipReaderException( "Compression method " + ( name ?? streamingInfo.CompressionMethod.ToString() ) + " is not supported by " + this.GetType() );
            }
            m_encryptionMethod = streamingInfo.EncryptionMethod;
            m_comment = streamingInfo.FileComment;
            m_lastWriteDateTime = streamingInfo.LastModifiedDateTime;
            // With a descriptor header, a zero size is treated as not yet known, so
            // UncompressedSize becomes null instead of 0.
            if( streamingInfo.HasDescriptorHeader && ( streamingInfo.UncompressedSize == 0 ) )
                m_uncompressedSize = null;
            else
                m_uncompressedSize = streamingInfo.UncompressedSize;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field is an enum, a string, a DateTime
        /// or a long?, so the copy shares nothing that can be changed in place.
        /// </summary>
        public ZipItemLocalHeader Clone()
        {
            return (ZipItemLocalHeader) this.MemberwiseClone();
        }

        public CompressionMethod CompressionMethod
        {
            get
            {
                return m_compressionMethod;
            }

            set
            {
                m_compressionMethod = value;
            }
        }

        public CompressionLevel CompressionLevel
        {
            get
            {
                return m_compressionLevel;
            }

            set
            {
                m_compressionLevel = value;
            }
        }

        public string EncryptionPassword
        {
            get
            {
                return m_encryptionPassword;
            }

            set
            {
                m_encryptionPassword = value;
            }
        }
        public EncryptionMethod EncryptionMethod
        {
            get
            {
                return m_encryptionMethod;
            }

            set
            {
                m_encryptionMethod = value;
            }
        }

        public string FileName
        {
            get
            {
                return m_fileName;
            }

            // Example on a system whose separator is '\': "  \docs\a.txt " is trimmed to
            // "\docs\a.txt", stripped of its leading separators to "docs\a.txt", and stored as
            // "\docs\a.txt". A name such as " / " becomes empty after TrimStart and is rejected.
            // Trailing separators are kept, which is what IsFolder looks for.
            set
            {
                if( string.IsNullOrEmpty( value ) )
                    throw new ArgumentNullException( "FileName cannot be set to null or an empty string" );

                value = value.Trim();
                if( string.IsNullOrEmpty( value ) )
                    throw new ArgumentNullException( "After removing whitespace, FileName cannot be set to an empty string" );

                value = value.TrimStart( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
                if( string.IsNullOrEmpty( value ) )
                    throw new ArgumentNullException( "After removing leading folder separators, FileName cannot be set to an empty string" );

                m_fileName = Path.DirectorySeparatorChar + value;
            }
        }

        public string Comment
        {
            get
            {
                return m_comment;
            }

            set
            {
                m_comment = value;
            }
        }

        /// <summary>
        /// Only a trailing Path.DirectorySeparatorChar counts; a name ending in
        /// AltDirectorySeparatorChar is not reported as a folder.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return m_fileName.EndsWith( Path.DirectorySeparatorChar.ToString() );
            }
        }

        public DateTime LastWriteDateTime
        {
            get
            {
                return m_lastWriteDateTime;
            }

            set
            {
                m_lastWriteDateTime = value;
            }
        }

        /// <summary>
        /// null means the size is not known; Initialize sets it to null for descriptor-header
        /// entries whose size is 0.
        /// </summary>
        public long? UncompressedSize
        {
            get
            {
                return m_uncompressedSize;
            }

            set
            {
                m_uncompressedSize = value;
            }
        }

        public override string ToString()
        {
            return this.FileName;
        }

        private CompressionMethod m_compressionMethod;
        private CompressionLevel m_compressionLevel;
        private EncryptionMethod m_encryptionMethod;
        private string m_encryptionPassword;
        private string m_fileName;
        private string m_comment;
        private DateTime m_lastWriteDateTime;
        private long? m_uncompressedSize;
    }
}
