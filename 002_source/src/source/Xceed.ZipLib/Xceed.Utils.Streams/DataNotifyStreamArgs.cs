namespace Xceed.Utils.Streams
{
  internal class DataNotifyStreamArgs : NotifyStreamArgs
  {
    public DataNotifyStreamArgs( object userData, byte[] buffer, int offset, int count )
      : base( userData )
    {
      m_buffer = buffer;
      m_offset = offset;
      m_count = count;
    }

    // The bytes read from or written to the stream: Buffer[ Offset ] to Buffer[ Offset + Count - 1 ].
    public byte[] Buffer
    {
      get
      {
        return m_buffer;
      }
    }

    public int Offset
    {
      get
      {
        return m_offset;
      }
    }

    public int Count
    {
      get
      {
        return m_count;
      }
    }

    private byte[] m_buffer;
    private int m_offset;
    private int m_count;
  }
}
