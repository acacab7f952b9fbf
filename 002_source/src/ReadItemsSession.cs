/*
 * Shares a map from storage keys to items across header reads.
 */
namespace Xceed.Utils.Storage {

	using System.Collections.Generic;

	internal class ReadItemsSession {
		public IDictionary<StorageKey, StorageItem> Items;
	}
}
