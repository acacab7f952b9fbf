/*
 * Models a memory folder as a node that keeps child file handlers and child folder handlers in two
 * Hashtables keyed by name. GetFile and GetFolder walk a separator-split path one part at a time,
 * adding a handler for each missing part. Those handlers stay non-existent until Create is called
 * on them. Create and Delete on a child call back into the parent's
 * ChildXxxCreated/ChildXxxDeleted methods to update these maps. RenameItem moves an entry to a new
 * key.
 */
using System;
using System.Collections;

namespace Xceed.FileSystem
{
  internal class MemoryFolderHandler : MemoryHandler
  {
    public MemoryFolderHandler( MemoryFolderHandler parent, string name )
      : base( parent, name )
    {
    }

    public override string FullName
    {
      get
      {
        // Each folder level appends its name and a separator, so FullName always ends in a
        // separator.
        return Parent.FullName + this.Name + System.IO.Path.DirectorySeparatorChar;
      }
    }

    public override void Create()
    {
      m_exists = true;

      MemoryFolderHandler parent = this.Parent;
      if( parent != null )
        parent.ChildFolderCreated( this );
    }

    public override void Delete()
    {
      // Only this folder's flag is cleared and its parent entry removed; the child maps are not
      // visited.
      m_exists = false;

      MemoryFolderHandler parent = this.Parent;
      if( parent != null )
        parent.ChildFolderDeleted( this );
    }

    /// <summary>
    /// Placeholder handlers that were never created are skipped. Folders come before files, and the
    /// order within each group follows Hashtable enumeration.
    /// </summary>
    public MemoryHandler[] GetChildItems()
    {
      ArrayList items = new ArrayList( m_files.Count + m_folders.Count );

      foreach( DictionaryEntry dictionaryEntry in m_folders )
      {
        MemoryHandler folder = (MemoryHandler)dictionaryEntry.Value;
        if( folder.Exists )
          items.Add( folder );
      }

      foreach( DictionaryEntry dictionaryEntry in m_files )
      {
        MemoryHandler file = (MemoryHandler)dictionaryEntry.Value;
        if( file.Exists )
          items.Add( file );
      }

      return (MemoryHandler[])items.ToArray( typeof( MemoryHandler ) );
    }

    public MemoryFileHandler GetFile()
    {
      MemoryFileHandler file;
      // The generated name is built from the hash code, so a clash with an existing key is
      // reported instead of overwriting.
      file = new MemoryFileHandler( this );
      if( m_files.Contains( file.Name ) )
        throw new FileSystemInternalException( "Failed to create a unique MemoryFile." );

      m_files.Add( file.Name, file );
      return file;
    }

    public MemoryFileHandler GetFile( string name )
    {
      if( name == null )
        throw new ArgumentNullException( "name" );

      // Only one leading separator is dropped before the path is split.
      if( name.StartsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
        name = name.Substring( 1, name.Length - 1 );
      if( name.Length == 0 )
        throw new ArgumentException( "The filename is empty.", "name" );

      // The path is split at its first separator. For "a\b.txt" this gives folder "a" and
      // remainder "b.txt", and the remainder is resolved recursively inside "a".
      int slashIndex = name.IndexOf( System.IO.Path.DirectorySeparatorChar );
      string fileName = ( slashIndex == -1 ) ? name : name.Substring( 0, slashIndex );
      string remainder = ( slashIndex == -1 ) ? string.Empty : name.Substring( slashIndex + 1, name.Length - slashIndex - 1 );

      if( ( fileName.Length == 0 ) && ( remainder.Length == 0 ) )
        throw new ArgumentException( "The filename is empty." );

      if( remainder.Length == 0 )
      {
        MemoryFileHandler result;

        // The check and the add run under the same lock, so two concurrent lookups of one name get
        // the same handler.
        lock( m_files.SyncRoot )
        {
          result = (MemoryFileHandler)m_files[fileName];
          if( result == null )
          {
            result = new MemoryFileHandler( this, fileName );
            m_files.Add( fileName, result );
          }
        }

        return result;
      }
      else
      {
        MemoryFolderHandler folder = null;

        lock( m_folders.SyncRoot )
        {
          folder = (MemoryFolderHandler)m_folders[fileName];
          if( folder == null ) 
          {
            folder = new MemoryFolderHandler( this, fileName );
            m_folders.Add( fileName, folder );
          }
        }

        // Intermediate folders are created as non-existent placeholders when missing; only their
        // map entries are added.
        return folder.GetFile( remainder );
      }
    }

    public MemoryFolderHandler GetFolder( string name )
    {
      if( name == null )
        throw new ArgumentNullException( "name" );

      // One trailing and one leading separator are trimmed, so "a\b\" and "\a\b" both resolve to
      // "a" then "b". An empty result returns this folder.
      if( name.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
        name = name.Substring( 0, name.Length - 1 );

      if( name.StartsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
        name = name.Substring( 1, name.Length - 1 );
      if( name.Length == 0 )
        return this;

      int slashIndex = name.IndexOf( System.IO.Path.DirectorySeparatorChar );
      string fileName = ( slashIndex == -1 ) ? name : name.Substring( 0, slashIndex );
      string remainder = ( slashIndex == -1 ) ? string.Empty : name.Substring( slashIndex + 1, name.Length - slashIndex - 1 );

      if( ( fileName.Length == 0 ) && ( remainder.Length == 0 ) )
        return this;

      MemoryFolderHandler result = null;

      lock( m_folders.SyncRoot )
      {
        result = (MemoryFolderHandler)m_folders[fileName];
        if( result == null )
        {
          result = new MemoryFolderHandler( this, fileName );
          m_folders.Add( fileName, result );
        }
      }

      if( remainder.Length == 0 )
        return result;
      else
        return result.GetFolder( remainder );
    }


    internal void RenameItem( MemoryHandler handler, string newName )
    {
      if( handler is MemoryFolderHandler )
      {
        // A rename fails only when a live item already holds the new name; a placeholder under
        // that name is replaced.
        if( m_folders.Contains( newName ) && ( (MemoryHandler)m_folders[newName] ).Exists )
          throw new ItemAlreadyExistsException( "Cannot rename item '" + handler.Name + "' to '" + newName + "' as it already exists", ( FileSystemItem )null );

        // The old key is removed before the handler is stored under the new one. Keys compare
        // case-sensitively, so a rename that changes only case still moves the entry.
        if( m_folders.Contains( handler.Name ) )
          m_folders.Remove( handler.Name );

        if( !m_folders.Contains( newName ) )
          m_folders.Add( newName, handler );
        else
        {
          m_folders.Remove( newName );
          m_folders.Add( newName, handler );
        }
      }
      else
      {
        if( m_files.Contains( newName ) && ( (MemoryHandler)m_files[newName] ).Exists )
          throw new ItemAlreadyExistsException( "Cannot rename item '" + handler.Name + "' to '" + newName + "' as it already exists", ( FileSystemItem )null );

        if( m_files.Contains( handler.Name ) )
          m_files.Remove( handler.Name );

        if( !m_files.Contains( newName ) )
          m_files.Add( newName, handler );
        else
        {
          m_files.Remove( newName );
          m_files.Add( newName, handler );
        }
      }
    }

    internal void ChildFileCreated( MemoryFileHandler child )
    {
      string childName = child.Name;
      
      // If any handler is already stored under this name, that entry is kept even if it is a
      // different object.
      if( !m_files.ContainsKey( childName ) )
      {
        lock( m_files.SyncRoot )
        {
          m_files.Add( childName, child );
        }
      }
    }

    internal void ChildFolderCreated( MemoryFolderHandler child )
    {
      string childName = child.Name;

      if( !m_folders.ContainsKey( childName ) )
      {
        lock( m_folders.SyncRoot )
        {
          m_folders.Add( childName, child );
        }
      }
    }

    internal void ChildFileDeleted( MemoryFileHandler child )
    {
      lock( m_files.SyncRoot )
      {
        // Removal is by name, so whatever handler currently holds that name leaves the map.
        m_files.Remove( child.Name );
      }
    }

    internal void ChildFolderDeleted( MemoryFolderHandler child )
    {
      lock( m_folders.SyncRoot )
      {
        m_folders.Remove( child.Name );
      }
    }


    /// <summary>
    /// Both maps use the default Hashtable comparer, so names are matched case-sensitively.
    /// </summary>
    private Hashtable m_files = new Hashtable();
    private Hashtable m_folders = new Hashtable();
  }
}
