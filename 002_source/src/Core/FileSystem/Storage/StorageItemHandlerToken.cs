/*
 * Holds one reference on an item handler's StorageHandler from construction until disposal, so a
 * using block keeps the storage from being released or rebuilt while in use. A second Dispose does
 * nothing, and ItemHandler throws once the token is disposed.
 */
using System;

namespace Xceed.Utils.Storage
{
	internal class StorageItemHandlerToken<ItemHandlerType> : IDisposable
		where ItemHandlerType : StorageItemHandler
	{
		public StorageItemHandlerToken( ItemHandlerType itemHandler )
		{
			if( itemHandler == null )
				throw new ArgumentNullException( "itemHandler" );

			m_itemHandler = itemHandler;
			m_itemHandler.Handler.AddReference();
		}

		public ItemHandlerType ItemHandler
		{
			get
			{
				lock( m_itemHandler )
				{
					if( m_disposed )
						throw new ObjectDisposedException( "StorageItemHandlerToken" );

					return m_itemHandler;
				}
			}
		}

		void IDisposable.Dispose()
		{
			lock( m_itemHandler )
			{
				if( !m_disposed )
				{
					m_disposed = true;
					m_itemHandler.Handler.ReleaseReference();
				}
			}
		}

		private ItemHandlerType m_itemHandler;
		private bool m_disposed;
	}
}
