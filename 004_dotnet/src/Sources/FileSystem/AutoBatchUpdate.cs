/*
 * Brackets a batch update on an object for the lifetime of a using block: the constructor calls
 * BeginUpdate and Dispose calls EndUpdate. If the object is not IBatchUpdateable, both become
 * no-ops.
 */
using System;

namespace Xceed.FileSystem
{
  public class AutoBatchUpdate : MarshalByRefObject, IDisposable
  {
    #region Public Constructors

    public AutoBatchUpdate( object batchUpdateable )
    {
      m_batchUpdateable = batchUpdateable as IBatchUpdateable;

      if( m_batchUpdateable != null )
        m_batchUpdateable.BeginUpdate();
    }

    public AutoBatchUpdate( object batchUpdateable, FileSystemEvents events, object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      m_batchUpdateable = batchUpdateable as IBatchUpdateable;
      m_events = events;
      m_userData = userData;

      if( m_batchUpdateable != null )
        m_batchUpdateable.BeginUpdate( events, userData );
    }

    #endregion Public Constructors

    #region IDisposable Members

    /// <summary>
    /// This is an explicit implementation, so it runs through using or an IDisposable cast. The
    /// events overload of EndUpdate is used exactly when the constructor received events.
    /// </summary>
    void IDisposable.Dispose()
    {
      if( m_batchUpdateable != null )
      {
        if( m_events == null )
          m_batchUpdateable.EndUpdate();
        else
          m_batchUpdateable.EndUpdate( m_events, m_userData );
      }
    }
    #endregion IDisposable Members

    IBatchUpdateable m_batchUpdateable;
    FileSystemEvents m_events;
    object m_userData;
  }
}
