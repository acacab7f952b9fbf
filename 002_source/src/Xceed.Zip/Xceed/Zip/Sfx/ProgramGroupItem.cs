/*
 * Holds one group entry as a description and a file to open. Setting either property raises
 * INotifyChanges.Changed, which the containing ProgramGroupItemList passes on.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ProgramGroupItem : INotifyChanges
  {
    #region Constructors/Destructor
    
    /// <summary>
    /// No validation is done, so null values are stored as passed, and no event fires at
    /// construction.
    /// </summary>
    public ProgramGroupItem( string description, string fileToOpen ) : base()
    {
      m_description = description;
      m_fileName = fileToOpen;
    }
    #endregion Constructors/Destructor

    #region Public Properties
    
    public string Description
    {
      get
      {
        return ( m_description );
      }
      set
      {
        m_description = value;
        this.OnChanged();
      }
    }
    
    public string FileToOpen
    {
      get
      {
        return ( m_fileName );
      }
      set
      {
        m_fileName = value;
        // Fires on every assignment, whether or not the value actually differs.
        this.OnChanged();
      }
    }
    #endregion Public Properties
    
    #region Changed Event

    /// <summary>
    /// Subscribers must go through an INotifyChanges reference, because this event is implemented
    /// explicitly.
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
    
    private string m_description = String.Empty;
    private string m_fileName = String.Empty;
    #endregion
  }
}
