/*
 * Records where an item sits and how large it is: owning storage, disk number, offset, and header,
 * data and footer sizes. The offset and size setters reject negative values, TotalSize adds the
 * three sizes, and ordering is delegated to StorageKeyComparer.
 */
using System;

using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Storage
{
    class StorageKey
    {
        private Storage m_storage;
        private uint m_disk;
        private long m_offset;
        /// <summary>
        /// The sizes start at 0 and are kept non-negative by their setters.
        /// </summary>
        private long m_headerSize;
        private long m_dataSize;
        private long m_footerSize;

        public StorageKey()
        {
        }

        public Storage Storage
        {
            get
            {
                return m_storage;
            }
            set
            {
                m_storage = value;
            }
        }

        /// <summary>
        /// DiskNumber and Offset are virtual so that fixed keys can pin them; an override of Offset
        /// bypasses the negative check in this setter.
        /// </summary>
        public virtual uint DiskNumber
        {
            get
            {
                return m_disk;
            }
            set
            {
                m_disk = value;
            }
        }

        public virtual long Offset
        {
            get
            {
                return m_offset;
            }
            set
            {
                if( value < 0 )
                    ThrowException.ThrowArgumentOutOfRangeException(
                       "Offset", value, "The offset cannot be negative." );

                m_offset = value;
            }
        }

        public long HeaderSize
        {
            get
            {
                return m_headerSize;
            }
            set
            {
                if( value < 0 )
                    ThrowException.ThrowArgumentOutOfRangeException(
                       "HeaderSize", value, "The header size cannot be negative." );

                m_headerSize = value;
            }
        }

        public long DataSize
        {
            get
            {
                return m_dataSize;
            }
            set
            {
                if( value < 0 )
                    ThrowException.ThrowArgumentOutOfRangeException(
                       "DataSize", value, "The data size cannot be negative." );

                m_dataSize = value;
            }
        }

        public long FooterSize
        {
            get
            {
                return m_footerSize;
            }
            set
            {
                if( value < 0 )
                    ThrowException.ThrowArgumentOutOfRangeException(
                       "FooterSize", value, "The footer size cannot be negative." );

                m_footerSize = value;
            }
        }


        /// <summary>
        /// The sum of the three parts, for example header 30, data 100 and footer 16 gives 146; the
        /// offset is not included.
        /// </summary>
        public long TotalSize
        {
            get
            {
                return ( m_headerSize + m_dataSize + m_footerSize );
            }
        }

        /// <summary>
        /// Resets every field, including detaching the storage, so the key matches a freshly
        /// constructed one.
        /// </summary>
        public void Clear()
        {
            this.m_storage = null;
            this.m_disk = 0;
            this.m_offset = 0;
            this.m_headerSize = 0;
            this.m_dataSize = 0;
            this.m_footerSize = 0;
        }

        #region Public Intances Methods

        // Operators

        public static bool operator <( StorageKey left, StorageKey right )
        {
            // Only < and > are defined; == and != keep reference comparison, so two keys holding
            // identical values are not equal by ==.
            return ( StorageKeyComparer.Compare( left, right, false ) < 0 );
        }

        public static bool operator >( StorageKey left, StorageKey right )
        {
            return ( StorageKeyComparer.Compare( left, right, false ) > 0 );
        }

        public override string ToString()
        {
            // Formats the key as disk:offset:total from the backing fields, for example
            // "0:512:146", so values returned by overridden DiskNumber or Offset don't appear
            // here.
            string result = String.Format( "{0}:{1}:{2}",
                this.m_disk,
                this.m_offset,
                this.TotalSize );

            return result;
        }
        #endregion Public Instance Methods
    }
}
