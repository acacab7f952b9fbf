/*
 * Represents a titled program group that owns one ProgramGroupItemList. The group subscribes to
 * that list's Changed event, so adding, removing or editing items raises the group's own Changed,
 * just as setting Title does.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ProgramGroup : INotifyChanges
  {
    #region Constructors/Destructor
    
    public ProgramGroup( string title ) : base()
    {
      m_title = title;

      // The list field initializer runs before this body, so m_itemList already exists. The cast
      // is needed because Changed is implemented explicitly.
      INotifyChanges changes = m_itemList as INotifyChanges;
      changes.Changed += new ChangedEventHandler( this.ListChanged );
    }
    #endregion Constructors/Destructor

    #region Public Properties
    
    public string Title
    {
      get
      {
        return ( m_title );
      }
      set
      {
        m_title = value;
        this.OnChanged();
      }
    }
    
    /// <summary>
    /// The list can be edited but not replaced, which keeps the single subscription made in the
    /// constructor valid.
    /// </summary>
    public ProgramGroupItemList Items
    {
      get
      {
        return ( m_itemList );
      }
    }
    #endregion Public Properties
    
    #region Private Methods

    /// <summary>
    /// Passes on any change from the item list as a change to the group, with the group as sender.
    /// </summary>
    private void ListChanged( object sender, EventArgs e )
    {
      this.OnChanged();
    }
    #endregion Private Methods

    #region Changed Event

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
    
    private string m_title = String.Empty;
    private ProgramGroupItemList m_itemList = new ProgramGroupItemList();
    #endregion
  }
}
