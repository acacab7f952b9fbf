using System;
using System.IO;

using Xceed.Utils.Storage;

namespace Xceed.Zip
{
  // The state kept while the central directory of an archive is read.
  internal class ZipReadItemsSession : ReadItemsSession
  {
    public ZipReadItemsSession( BinaryReader binaryReader, EndHeader endHeader, long centralDirectoryStart, long centralDirectoryEnd, long offsetDelta )
    {
      if( binaryReader == null )
        throw new ArgumentNullException( "binaryReader" );

      if( endHeader == null )
        throw new ArgumentNullException( "endHeader" );

      m_binaryReader = binaryReader;
      m_endHeader = endHeader;
      m_centralDirectoryStart = centralDirectoryStart;
      m_centralDirectoryEnd = centralDirectoryEnd;
      m_offsetDelta = offsetDelta;
    }

    public BinaryReader BinaryReader
    {
      get
      {
        return m_binaryReader;
      }
    }

    public EndHeader EndHeader
    {
      get
      {
        return m_endHeader;
      }
    }

    // Where the central directory starts and ends in the storage file.
    public long CentralDirectoryStart
    {
      get
      {
        return m_centralDirectoryStart;
      }
    }

    public long CentralDirectoryEnd
    {
      get
      {
        return m_centralDirectoryEnd;
      }
    }

    // What must be added to the offsets read from the headers to find the
    // records in the storage file, when data was put in front of the archive
    // without the offsets being updated.
    public long OffsetDelta
    {
      get
      {
        return m_offsetDelta;
      }
    }

    public long ItemCount
    {
      get
      {
        return m_itemCount;
      }
      set
      {
        m_itemCount = value;
      }
    }

    private BinaryReader m_binaryReader;
    private EndHeader m_endHeader;
    private long m_centralDirectoryStart;
    private long m_centralDirectoryEnd;
    private long m_offsetDelta;
    private long m_itemCount;
  }
}
