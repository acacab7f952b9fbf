using System.IO;

namespace Xceed.Utils.Streams
{
  internal static class PassThroughStream
  {
    // Walks down a stack of pass-through streams and returns the first stream
    // that is of the requested type, or null when none is found.
    public static T Find<T>( Stream stream ) where T : class
    {
      while( stream != null )
      {
        T found = stream as T;

        if( found != null )
          return found;

        IPassThroughStream passThrough = stream as IPassThroughStream;

        if( passThrough == null )
          return null;

        stream = passThrough.InnerStream;
      }

      return null;
    }
  }
}
