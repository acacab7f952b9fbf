/*
 * Describes a registry value to create as a key name, an optional value name and a value. The
 * constructor and setters require a non-empty key name and a non-null value. They also reduce the
 * value to a string, an int or a byte[] before storing it. Each property set raises
 * INotifyChanges.Changed for a containing list.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class RegistryKey : INotifyChanges
  {
    #region Constructors/Destructor
    
    public RegistryKey( string keyName, string valueName, object value ) : base()
    {
      if( keyName == null )
        throw new ArgumentNullException( "keyName", "You must provide the name of the registry key to create." );
      if( keyName.Length == 0 )
        throw new ArgumentException( "You must provide the name of the registry key to create.", "keyName" );
      if( value == null )
        throw new ArgumentNullException( "value", "You must provide a non-null value, as its type dictates the key type." );

      m_keyName = keyName;
      // A null value name leaves the empty-string default, whereas the ValueName setter stores
      // null exactly as given.
      if( valueName != null )
        m_valueName = valueName;

      // Only string, int and byte[] are kept as they are; any other value is stored as its
      // ToString() text. For example, 5L becomes "5" and true becomes "True".
      if(     ( value is string )
          ||  ( value is int    )
          ||  ( value is byte[] ) )
      { m_value = value; }
      else
      { m_value = value.ToString(); }
    }
    #endregion Constructors/Destructor

    #region Public Properties
    
    public string KeyName
    {
      get
      {
        return( this.m_keyName );
      }
      set
      {
        if( value == null )
          throw new ArgumentNullException( "KeyName", "You must provide the name of the registry key to create." );
        if( value.Length == 0 )
          throw new ArgumentException( "You must provide the name of the registry key to create.", "KeyName" );

        // Both checks run before the field is written, so a rejected name leaves the old one in
        // place and raises no Changed.
        this.m_keyName = value;
        this.OnChanged();
      }
    }
    
    public string ValueName
    {
      get
      {
        return( this.m_valueName );
      }
      set
      {
        this.m_valueName = value;
        this.OnChanged();
      }
    }
    
    public object Value
    {
      get
      {
        return( this.m_value );
      }
      set
      {
        if( value == null )
          throw new ArgumentNullException( "Value", "You must provide a non-null value, as its type dictates the key type." );
 
        if(     ( value is string )
          ||  ( value is int    )
          ||  ( value is byte[] ) )
        {
          this.m_value = value;
        }
        else
        {
          // Reducing other types to text here means Value only ever returns a string, an int or a
          // byte[].
          this.m_value = value.ToString();
        }

        this.OnChanged();
      }
    }
    #endregion Public Properties
    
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
    
    private string m_keyName  = string.Empty;
    private string m_valueName  = string.Empty;
    private object m_value;
    #endregion Private Variables
  }
}
