/*
 * Abstract base for an item kept in a storage, holding its StorageKey location and a
 * StorageItemState. Subclasses must read, skip and write the header and report its size, name and
 * move behaviour. The base supplies zero-byte defaults for the footer and empty data, and wraps
 * header and footer writes in an exact-size check used for updates in place.
 */
using System;
using System.IO;

namespace Xceed.Utils.Storage
{
    abstract class StorageItem
    {
        private StorageKey m_location;
        /// <summary>
        /// Items start as Unassigned unless they are built with a Storage, which marks them
        /// UpToDate.
        /// </summary>
        private StorageItemState m_state = StorageItemState.Unassigned;

        #region Public instance methods

        /// <summary>
        /// This is separate from Location.DiskNumber; the base returns 0 whatever the key holds.
        /// </summary>
        public virtual uint DiskNumber()
        {
            return 0;
        }

        public virtual long ReadFooter( ReadItemsSession readItemsSession, Stream source )
        {
            return 0;
        }

        /// <summary>
        /// The write happens before the check: if the count differs from size, for example 4 bytes
        /// written where 6 were reserved, those bytes are already in dest when the exception is
        /// thrown.
        /// </summary>
        public virtual void WriteHeader( Stream dest, long size )
        {
            if( this.WriteHeader( dest ) != size )
                throw new FileSystem.FileSystemInternalException( "An update in place did not write the expected number of bytes." );
        }

        public virtual long WriteEmptyData( Stream dest )
        {
            return 0;
        }

        /// <summary>
        /// Same check for the footer; with the default WriteFooter returning 0, it passes only when
        /// size is 0.
        /// </summary>
        public virtual void WriteFooter( Stream dest, long size )
        {
            if( this.WriteFooter( dest ) != size )
                throw new FileSystem.FileSystemInternalException( "An update in place did not write the expected number of bytes." );
        }

        public virtual long WriteFooter( Stream dest )
        {
            return 0;
        }
        #endregion

        #region Public instance properties

        /// <summary>
        /// Reports the footer size recorded on the location key, not one computed by the item.
        /// </summary>
        public virtual long CurrentFooterSize
        {
            get
            {
                return Location.FooterSize;
            }
        }

        public virtual StorageKey Location
        {
            get
            {
                return m_location;
            }
        }

        public virtual StorageItemState State
        {
            get
            {
                return m_state;
            }
            set
            {
                m_state = value;
            }
        }

        public virtual bool AllowsUpdateInPlace
        {
            get
            {
                return true;
            }
        }

        public virtual bool ForcedLocation
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsPrefixItem
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsPersistent
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Public abstract methods
        abstract public long ReadHeader( ReadItemsSession readItemsSession, Stream source );
        abstract public long SkipData( ReadItemsSession readItemsSession, Stream source );
        abstract public long WriteHeader( Stream dest );
        #endregion

        #region Public abstract properties
        abstract public long CurrentHeaderSize
        {
            get;
        }

        abstract public string FullName
        {
            get;
            set;
        }

        abstract public bool RequiresUpdateOnMove
        {
            get;
        }
        #endregion

        #region Constructors/Destructor

        protected StorageItem( Storage storage )
            : this( storage, new StorageKey() )
        {
        }

        /// <summary>
        /// this(location) runs first, so a null location throws before storage is checked; the key
        /// is then attached to the storage and the item counts as UpToDate.
        /// </summary>
        protected StorageItem( Storage storage, StorageKey location )
            : this( location )
        {
            if( storage == null )
                throw new ArgumentNullException( "storage" );

            m_location.Storage = storage;
            m_state = StorageItemState.UpToDate;
        }

        protected StorageItem()
            : this( new StorageKey() )
        {
        }

        protected StorageItem( StorageKey location )
        {
            if( location == null )
                throw new ArgumentNullException( "location" );

            m_location = location;
        }

        #endregion
    }
}
