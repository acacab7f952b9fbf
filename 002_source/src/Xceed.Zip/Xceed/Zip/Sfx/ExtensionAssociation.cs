/*
 * Holds an extension, application and description as three mutable strings. Each property setter
 * raises INotifyChanges.Changed, which a containing NotifyListBase passes on as a change to the
 * whole list.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ExtensionAssociation : INotifyChanges
  {
    #region Constructors/Destructor
    
    /// <summary>
    /// The arguments are not checked, so nulls are stored as given and replace the empty-string
    /// field defaults; no Changed event is raised here.
    /// </summary>
    public ExtensionAssociation( string extension, string application, string description ) : base()
    {
      m_extension = extension;
      m_application = application;
      m_description = description;
    }
    #endregion Constructors/Destructor

    #region Public Properties
    
    public string Extension
    {
      get
      {
        return ( m_extension );
      }
      set
      {
        m_extension = value;
        // Changed is raised even when the new value is equal to the old one.
        this.OnChanged();
      }
    }
    
    public string Application
    {
      get
      {
        return ( m_application );
      }
      set
      {
        m_application = value;
        this.OnChanged();
      }
    }
    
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
    #endregion Public Properties
    
    #region Changed Event

    /// <summary>
    /// Because the event is implemented explicitly, subscribers must reach it through an
    /// INotifyChanges reference.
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
        // The sender is this association, and the event arguments are empty.
        ChangedStorage( this, new EventArgs() );
      }
    }

    private ChangedEventHandler ChangedStorage;
    #endregion

    #region Private Variables
    
    private string m_extension = String.Empty;
    private string m_application = String.Empty;
    private string m_description = String.Empty;
    #endregion
  }
}
