/*
 * Marks a stream that wraps another one and exposes the wrapped stream as InnerStream.
 */
using System.IO;

namespace Xceed.Utils.Streams
{
  internal interface IPassThroughStream
  {
    Stream InnerStream { get; }
  }
}
