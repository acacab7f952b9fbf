/*
 * Keeps a map from integer keys to disposable resources, creating a resource on first request
 * through ObtainResource and disposing every stored one on Reset or an explicit Dispose. Every
 * read and write of the map happens under one lock object.
 */
using System;
using System.Collections.Generic;

namespace Xceed.Zip
{
    internal class DisposableResourceManager : IDisposable
    {
        private IDictionary<int, IDisposable> m_map;
        private object m_lock;

        public DisposableResourceManager()
        {
            m_lock = new object();
            m_map = new Dictionary<int, IDisposable>();
        }

        ~DisposableResourceManager()
        {
            Dispose( false );
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool explicitDispose )
        {
            // From the finalizer only the map reference is dropped; stored resources are disposed
            // only by an explicit Dispose or by Reset.
            if( m_map != null )
            {
                if( explicitDispose )
                    this.Reset();

                m_map = null;
            }
        }

        public void Reset()
        {
            lock( m_lock )
            {
                foreach( IDisposable resource in m_map.Values )
                    resource.Dispose();

                m_map.Clear();
            }
        }

        public IDisposable GetResource( int key )
        {
            IDisposable resource = null;

            lock( m_lock )
            {
                m_map.TryGetValue( key, out resource );
            }

            return resource;
        }

        // throw away the old and put a new one in.
        public void SetResource( int key, IDisposable resource )
        {
            // The previous resource under the key is overwritten without being disposed.
            lock( m_lock )
            {
                m_map[ key ] = resource;
            }
        }

        public T ObtainResource<T>( int key ) where T : IDisposable, new()
        {
            T resource;

            lock( m_lock )
            {
                // GetResource takes the same lock again, which the reentrant Monitor allows;
                // holding the lock across both the lookup and the creation keeps two threads from
                // creating two resources for one key.
                resource = ( T )( object )this.GetResource( key );

                if( resource == null )
                {
                    resource = new T();
                    this.SetResource( key, resource );
                }
            }

            return resource;
        }
    }
}
