/*
 * Describes one copy operation as a source file name and a destination file name. Setting either
 * name raises INotifyChanges.Changed so that a containing list can pass on the edit.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class FileCopy : INotifyChanges
  {
    #region Constructors/Destructor
    
    /// <summary>
    /// Nulls are accepted and stored as given, and construction does not raise Changed.
    /// </summary>
    public FileCopy( string sourceFileName, string destinationFileName ) : base()
    {
      m_sourceFileName = sourceFileName;
      m_destFileName = destinationFileName;
    }
    #endregion Constructors/Destructor

    #region Public Properties
    
    public string SourceFileName
    {
      get
      {
        return ( m_sourceFileName );
      }
      set
      {
        m_sourceFileName = value;
        // Changed fires on every assignment, including one that repeats the current value.
        this.OnChanged();
      }
    }
    
    public string DestinationFileName
    {
      get
      {
        return ( m_destFileName );
      }
      set
      {
        m_destFileName = value;
        this.OnChanged();
      }
    }
    #endregion Public Properties
    
    #region Changed Event

    /// <summary>
    /// This explicit implementation is reachable only through an INotifyChanges reference.
    /// </summary>
    event ChangedEventHandler INotifyChanges.Changed
    {
      add
      {
        this.ChangedStorage += value;
      }
      remove
      {
        this.ChangedStorage -= value;
      }
    }
    
    private void OnChanged()
    { 
      if( ChangedStorage != null )
      {
        ChangedStorage( this, new EventArgs() );
      }
    }

    private ChangedEventHandler ChangedStorage;
    #endregion

    #region Private Variables
    
    private string m_sourceFileName = String.Empty;
    private string m_destFileName = String.Empty;
    #endregion
  }
}
