/*
 * Turns ListBase's mutation hooks into one INotifyChanges.Changed event for the whole list. When
 * an item that itself implements INotifyChanges is inserted or set into a slot, the list
 * subscribes OnItemChanged to it. When the item is removed, replaced or cleared, the list
 * unsubscribes. As a result, edits to stored items and structural edits to the list surface
 * through the same Changed event.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class NotifyListBase : Xceed.Utils.Collections.ListBase, INotifyChanges
  {
    #region Constructors/Destructor
    
    internal NotifyListBase() : base()
    {
    }
    
    internal NotifyListBase( NotifyListBase template ) : base( template )
    {
    }
    
    #endregion Constructors/Destructor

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

    /// <summary>
    /// Forwards a stored item's Changed event as the list's own Changed, with the list as sender.
    /// </summary>
    internal void OnItemChanged( object sender, EventArgs e )
    { 
      this.OnChanged();
    }

    #endregion

    #region Protected Methods
    protected override void OnInsertComplete(int index, object value)
    {
      INotifyChanges changes = value as INotifyChanges;
      if( changes != null )
      {
        // An item added twice is subscribed twice and so produces two list notifications for each
        // edit.
        changes.Changed += new ChangedEventHandler( this.OnItemChanged );
      }

      this.OnChanged();
    }

    protected override void OnRemoveComplete(int index, object value)
    {
      INotifyChanges changes = value as INotifyChanges;
      if( changes != null )
      {
        // Removing a newly built delegate works because delegate equality compares the target and
        // the method; this detaches one earlier subscription.
        changes.Changed -= new ChangedEventHandler( this.OnItemChanged );
      }

      this.OnChanged();
    }

    protected override void OnClear(ref bool cancel)
    {
      // This walks the whole backing array, including spare slots beyond Count; those slots are
      // null, so the cast skips them.
      foreach( object item in this.Array )
      {
        INotifyChanges changes = item as INotifyChanges;
        if( changes != null )
        {
          changes.Changed -= new ChangedEventHandler( this.OnItemChanged );
        }
      }
      
      // Changed is raised before InternalClear replaces the array, because cancel is left false.
      this.OnChanged();
    }

    protected override void OnSetComplete(int index, object oldValue, object newValue)
    {
      INotifyChanges changes = oldValue as INotifyChanges;
      if( changes != null )
      {
        // The old item is detached before the new one is attached, so an item set into its own
        // slot ends up with a single subscription.
        changes.Changed -= new ChangedEventHandler( this.OnItemChanged );
      }

      changes = newValue as INotifyChanges;
      if( changes != null )
      {
        changes.Changed += new ChangedEventHandler( this.OnItemChanged );
      }

      this.OnChanged();
    }
    #endregion
  }
}
