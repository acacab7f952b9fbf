/*
 * Keeps reusable BinaryWriters for building headers; each writes UTF-8 into a fixed 65536-byte
 * MemoryStream that is rewound before reuse.
 */
using System.IO;
using System.Text;

using Xceed.Utils.Collections;

namespace Xceed.Zip
{
  internal class ZipHeaderBinaryWriterCache : ObjectCache<BinaryWriter>
  {

    protected override BinaryWriter CreateObject()
    {
      //Cache object that has the default size + overhead of MemoryStream.
      byte[] array = new byte[ 65536 ];

      // The stream is writable and exposes its buffer. Because it is built over an array it can't
      // grow, so writing past 65536 bytes fails instead of reallocating.
      MemoryStream memoryStream = new MemoryStream( array, 0, array.Length, true, true );
      BinaryWriter binaryWriter = new BinaryWriter( memoryStream, Encoding.UTF8 );

      return binaryWriter;
    }

    protected override void ResetObject( BinaryWriter writer )
    {
      Stream underlyingStream = writer.BaseStream;
      // Only the position is rewound. Old bytes stay in the buffer and Length stays at the array
      // size, so Position, not Length, marks what was written since the reset.
      underlyingStream.Position = 0;
    }
  }
}
