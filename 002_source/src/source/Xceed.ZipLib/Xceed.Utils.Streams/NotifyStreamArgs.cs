using System;

namespace Xceed.Utils.Streams
{
  internal class NotifyStreamArgs : EventArgs
  {
    public NotifyStreamArgs( object userData )
    {
      m_userData = userData;
    }

    // The object handed to the NotifyStream when it was created.
    public object UserData
    {
      get
      {
        return m_userData;
      }
    }

    private object m_userData;
  }
}
