using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Xceed.Utils.Storage
{
  // Orders storage keys by disk, then by offset. Keys at the same location are
  // ordered empty keys first, then by the order in which the keys were first
  // compared, so that distinct keys never compare equal in a storage's list.
  internal class StorageKeyComparer : IComparer<StorageKey>
  {
    int IComparer<StorageKey>.Compare( StorageKey left, StorageKey right )
    {
      return StorageKeyComparer.Compare( left, right, true );
    }

    public static int Compare( StorageKey left, StorageKey right )
    {
      return StorageKeyComparer.Compare( left, right, true );
    }

    // When distinctKeys is false, only the locations are compared.
    public static int Compare( StorageKey left, StorageKey right, bool distinctKeys )
    {
      if( object.ReferenceEquals( left, right ) )
        return 0;

      if( left == null )
        return -1;

      if( right == null )
        return 1;

      int result = left.DiskNumber.CompareTo( right.DiskNumber );

      if( result == 0 )
        result = left.Offset.CompareTo( right.Offset );

      if( result != 0 || !distinctKeys )
        return result;

      result = ( left.TotalSize > 0 ).CompareTo( right.TotalSize > 0 );

      if( result != 0 )
        return result;

      return StorageKeyComparer.GetSequence( left ).CompareTo( StorageKeyComparer.GetSequence( right ) );
    }

    private static long GetSequence( StorageKey key )
    {
      return ( long )mg_sequences.GetValue( key, StorageKeyComparer.CreateSequence );
    }

    private static object CreateSequence( StorageKey key )
    {
      return Interlocked.Increment( ref mg_lastSequence );
    }

    private static ConditionalWeakTable<StorageKey, object> mg_sequences = new ConditionalWeakTable<StorageKey, object>();
    private static long mg_lastSequence;
  }
}
