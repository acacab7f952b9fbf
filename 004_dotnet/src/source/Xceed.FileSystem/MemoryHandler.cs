using System;
using System.IO;

namespace Xceed.FileSystem
{  
  /// <summary>
  /// Base of in-memory file and folder nodes. Until a derived class sets m_exists, a node is a
  /// placeholder holding a name and preset values.
  /// </summary>
  internal abstract class MemoryHandler
  {
    #region Private Fields

    // This item's parent.
    private MemoryFolderHandler m_parent;

    // The item's name.
    private string m_name = string.Empty;

    // The item's attributes.
    private FileAttributes m_attributes;

    // The item's time-related attributes.
    private DateTime m_creation;
    private DateTime m_lastWrite;
    private DateTime m_lastAccess;
    public bool KnowsAttributes;
    public bool KnowsCreationTime;
    public bool KnowsLastWriteTime;
    public bool KnowsLastAccessTime;

    protected bool m_exists;

    #endregion Private Fields

    #region Protected Constructors

    /// <summary>
    /// Initializes a new instance of the MemoryHandler type with the specified parent folder and name. This should only be derived by memory files and folders.
    /// </summary>
    /// <param name="parent">The name of the item's parent folder. This can be null for the enclosing folder (the root folder).</param>
    /// <param name="name">The item's name.</param>
    public MemoryHandler( MemoryFolderHandler parent, string name )
    {
      m_parent = parent;
      m_name = name;

      m_attributes = FileAttributes.Normal;
      // DateTime.MinValue marks a time that was never set.
      m_creation = DateTime.MinValue;
      m_lastAccess = DateTime.MinValue;
      m_lastWrite = DateTime.MinValue;
      
      // The Knows flags start false. MemoryFile sets them when a value is assigned before the item
      // exists.
      KnowsAttributes = false;
      KnowsCreationTime = false;
      KnowsLastAccessTime = false;
      KnowsLastWriteTime = false;
    }

    #endregion Protected Constructors

    #region Public Abstract Properties and Indexers

    public abstract string FullName
    {
      get;
    }

    #endregion Public Abstract Properties and Indexers

    #region Public Properties and Indexers

    public MemoryFolderHandler Parent
    {
      get
      {
        return m_parent;
      }
    }

    public virtual MemoryRootHandler Root
    {
      get
      {
        // A handler with no parent would throw here on the null m_parent, so a parentless handler
        // needs an override.
        return m_parent.Root;
      }
    }

    public string Name
    {
      get
      {
        return m_name;
      }

      set
      {
        // The root has no parent and so cannot be renamed.
        if( m_parent == null )
          throw new FileSystemInternalException( "Attempting to rename root MemoryFolder." );

        // RenameItem runs before m_name changes, so if the parent rejects the name by throwing,
        // the old name is kept.
        m_parent.RenameItem( this, value );
        m_name = value;
      }
    }

    public virtual FileAttributes Attributes
    {
      get
      {
        return m_attributes;
      }

      set
      {
        m_attributes = value;
      }
    }

    public DateTime CreationDateTime
    {
      get
      {
        return m_creation;
      }

      set
      {
        m_creation = value;
      }
    }

    public DateTime LastWriteDateTime
    {
      get
      {
        return m_lastWrite;
      }

      set
      {
        m_lastWrite = value;
      }
    }

    public DateTime LastAccessDateTime
    {
      get
      {
        return m_lastAccess;
      }

      set
      {
        m_lastAccess = value;
      }
    }

    public bool Exists
    {
      get
      {
        return m_exists;
      }
    }

    #endregion Public Properties and Indexers

    #region Public Methods

    /// <summary>
    /// Only a nameless item can get a name this way. Unlike the Name setter, this does not go
    /// through the parent.
    /// </summary>
    public void ForceName( string newName )
    {
      // Setting the name of this object

      if( m_name.Length > 0 )
        throw new FileSystemInternalException( "Attempting to force a name when the item already has one." );

      m_name = newName;
    }

    #endregion Public Methods

    #region Public Abstract Methods

    public abstract void Create();
    public abstract void Delete();

    #endregion Public Abstract Methods
  }
}
