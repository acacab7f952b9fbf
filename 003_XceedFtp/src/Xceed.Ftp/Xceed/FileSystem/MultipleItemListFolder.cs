/*
 * Presents a caller-supplied list of unrelated items as one nameless, parentless folder so the
 * base class's list-driven copy, move, create and delete code can act on all of them at once.
 * BuildList walks the list, works out a target under the destination for each item (flattened, or
 * rebuilt from each item's directory below its root when paths are preserved), and hands each
 * source/target pair to the session. The List* methods then pull those pairs back from the session
 * one at a time and pass each to the base class's matching *Core helper. Between items, each loop
 * checks a shared abort flag and clears it when it stops.
 */
using System;
using System.Collections.Generic;
using Xceed.Ftp;

namespace Xceed.FileSystem
{
  public sealed class MultipleItemListFolder : AbstractFolder
  {
    /// <summary>
    /// Stored as passed in; DoGetChildItems and BuildList both read this same list.
    /// </summary>
    private List<FileSystemItem> m_fileSystemItemList;
    /// <summary>
    /// When true, BuildList recreates each item's directory, minus its path root, beneath the
    /// destination.
    /// </summary>
    private bool m_preservePaths;
    /// <summary>
    /// Read by ListCopyTo, ListCreate, ListDelete and ListMoveTo before each item; the loop that
    /// sees it set stops and resets it to false, so one set aborts only one run.
    /// </summary>
    private bool m_abortCurrentOperation;

    public MultipleItemListFolder (
      List<FileSystemItem> fileList,
      bool preservePaths )
      : base()
    {
      m_fileSystemItemList = fileList;
      m_preservePaths = preservePaths;
    }

    public bool AbortCurrentOperation
    {
      get
      {
        return m_abortCurrentOperation;
      }
      set
      {
        m_abortCurrentOperation = value;
      }
    }

    /// <summary>
    /// Name and full name are empty and the setter ignores its value, since this folder has no
    /// location of its own.
    /// </summary>
    protected override string DoName
    {
      get
      {
        return string.Empty;
      }
      set
      {
        // nothing
      }
    }

    protected override string DoFullName
    {
      get
      {
        return string.Empty;
      }
    }

    protected override bool DoHasAttributes
    {
      get
      {
        return false;
      }
    }

    protected override System.IO.FileAttributes DoAttributes
    {
      get
      {
        throw new System.NotSupportedException();
      }
      set
      {
        throw new System.NotSupportedException();
      }
    }

    protected override bool DoHasCreationDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        throw new System.NotSupportedException();
      }
      set
      {
        throw new System.NotSupportedException();
      }
    }

    protected override bool DoHasLastWriteDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        throw new System.NotSupportedException();
      }
      set
      {
        throw new System.NotSupportedException();
      }
    }

    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        throw new System.NotSupportedException();
      }
      set
      {
        throw new System.NotSupportedException();
      }
    }

    /// <summary>
    /// With no parent or root, and DoIsRoot returning true, this folder is the top of its own tree;
    /// DoExists also reports false.
    /// </summary>
    protected override AbstractFolder DoParentFolder
    {
      get
      {
        return null;
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return null;
      }
    }

    protected override bool DoIsRoot
    {
      get
      {
        return true;
      }
    }

    protected override bool DoExists
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// The children are exactly the stored list, returned as a new array; nothing is read from any
    /// file system and the session is ignored.
    /// </summary>
    protected override FileSystemItem[] DoGetChildItems (
      FileSystemEventsSession session )
    {
      return m_fileSystemItemList.ToArray();
    }

    /// <summary>
    /// Lookup by name returns null even when the list holds an item with that name; DoGetFolder
    /// behaves the same way.
    /// </summary>
    protected override AbstractFile DoGetFile (
      FileSystemEventsSession session,
      string fileName )
    {
      return null;
    }

    protected override AbstractFolder DoGetFolder (
      FileSystemEventsSession session,
      string folderName )
    {
      return null;
    }

    protected override void DoRefresh ( FileSystemEventsSession session )
    {
      throw new System.NotSupportedException();
    }

    protected internal override void DoCreate ( FileSystemEventsSession session )
    {
      throw new System.NotSupportedException();
    }

    protected internal override void DoDelete ( FileSystemEventsSession session )
    {
      throw new System.NotSupportedException();
    }

    public override bool IsSameAs ( FileSystemItem target )
    {
      throw new System.NotSupportedException();
    }

    protected override bool IsPathRooted (
      string path )
    {
      throw new System.NotSupportedException();
    }

    /// <summary>
    /// Only the destination and the preserve-paths flag decide each target; forward, recursive,
    /// includeFolders and filters are ignored here, so each list item yields exactly one pair.
    /// </summary>
    protected internal override void BuildList (
      FileSystemEventsSession session,
      FileSystemItem destination,
      bool forward,
      bool recursive,
      bool includeFolders,
      Filter[] filters )
    {
      string parentFolderName;
      bool bParentFolderNameIsNullOrEmpty;
      AbstractFolder parentFolder = null;
      AbstractFolder destinationAbstractFolder;
      string fileSystemItemRootPath;
      string fileSystemItemRelativePath;

      foreach( FileSystemItem fileSystemItem in m_fileSystemItemList )
      {
        parentFolderName = string.Empty;
        try
        {
          // A too-long path is rethrown as FileSystemIOException, with the item's full name in the
          // message.
          parentFolderName = System.IO.Path.GetDirectoryName( fileSystemItem.FullName );
        }
        catch( System.IO.PathTooLongException ex )
        {
          throw new FileSystemIOException( "The parent folder full name is too long for item : " +
            fileSystemItem.FullName, null, ex );
        }

        bParentFolderNameIsNullOrEmpty = false;
        // An item with no directory part, such as "a.txt", gets "."; with paths preserved, it then
        // goes straight into the destination.
        if( string.IsNullOrEmpty( parentFolderName ) )
        {
          bParentFolderNameIsNullOrEmpty = true;
          parentFolderName = ".";
        }

        if( m_preservePaths )
        {
          parentFolder = null;
          // With paths preserved, the destination must be a folder; any other item fails this
          // cast.
          destinationAbstractFolder = ( AbstractFolder )destination;
          fileSystemItemRootPath = string.Empty;
          try
          {
            fileSystemItemRootPath = System.IO.Path.GetPathRoot( fileSystemItem.FullName );
          }
          catch( System.IO.PathTooLongException ex )
          {
            throw new FileSystemIOException( "The parent's full name is too long for item : " +
              fileSystemItem.FullName, null, ex );
          }

          // Example: for "C:\data\sub\a.txt", the root is "C:\" and the parent is "C:\data\sub",
          // so the relative path is "data\sub" and the target is a.txt under destination\data\sub.
          // For "C:\a.txt", the parent equals the root, so the target sits in the destination
          // itself; a rootless "sub\a.txt" also lands there.
          if( bParentFolderNameIsNullOrEmpty || string.IsNullOrEmpty( fileSystemItemRootPath ) || parentFolderName == fileSystemItemRootPath )
          {
            parentFolder = destinationAbstractFolder;
          }
          else
          {
            fileSystemItemRelativePath = parentFolderName.Substring( fileSystemItemRootPath.Length );
            parentFolder = destinationAbstractFolder.GetFolder( fileSystemItemRelativePath );
          }

          session.OnNewItemToProcess( fileSystemItem, parentFolder.GetFile( fileSystemItem.Name ) );
        }
        else
        {
          // Without preserved paths, a folder destination gets every item at its top level by
          // name, so two items with the same name get the same target; any other destination is
          // used as the target unchanged.
          if( destination is AbstractFolder )
          {
            session.OnNewItemToProcess( fileSystemItem, ( ( AbstractFolder )destination ).GetFile( fileSystemItem.Name ) );
          }
          else
          {
            session.OnNewItemToProcess( fileSystemItem, destination );
          }
        }
      }
    }

    protected override FileSystemItem ListCopyTo (
      FileSystemEventsSession session,
      bool replaceExistingFiles )
    {
      // The first pair is fetched before the loop and kept so that its target can be returned;
      // previousPair then walks through the remaining pairs.
      ItemPair pair = session.GetNextItemPair( true );
      ItemPair previousPair = pair;

      do
      {
        // Checked before every copy, the first included, so an abort already set copies nothing.
        if( m_abortCurrentOperation )
        {
          m_abortCurrentOperation = false;
          break;
        }

        if( previousPair != null )
        {
          ListCopyToCore( session, previousPair, replaceExistingFiles );
          // The session is told after each copy finishes, then the next pair is requested.
          session.OnItemCompleted();
          previousPair = session.GetNextItemPair( true );
        }
      } while( previousPair != null );

      // Returns the first pair's target, whereas ListMoveTo returns the last one's.
      return pair.target;

    }

    /// <summary>
    /// Requests pairs with false rather than true and never calls OnItemCompleted; the abort check
    /// runs before each request.
    /// </summary>
    protected override void ListCreate (
      FileSystemEventsSession session )
    {
      ItemPair pair;

      do
      {
        if( this.m_abortCurrentOperation )
        {
          m_abortCurrentOperation = false;
          return;
        }

        pair = session.GetNextItemPair( false );
        if( pair != null )
        {
          ListCreateCore( session, pair );
        }
      } while( pair != null );
    }

    protected override void ListDelete ( 
      FileSystemEventsSession session )
    {
      ItemPair pair;
      do
      {
        if( m_abortCurrentOperation )
        {
          m_abortCurrentOperation = false;
          return;
        }

        pair = session.GetNextItemPair( false );
        if( pair != null )
        {
          ListDeleteCore( session, pair );
        }
      } while( pair != null );
    }

    /// <summary>
    /// Tracks the last pair it moved, because that pair's target is the result.
    /// </summary>
    protected override FileSystemItem ListMoveTo (
      FileSystemEventsSession session,
      bool replaceExistingFiles )
    {
      ItemPair pair;
      ItemPair lastItemPair = null;

      do
      {
        if( m_abortCurrentOperation )
        {
          m_abortCurrentOperation = false;
          break;
        }
        pair = session.GetNextItemPair( true );
        if( pair != null )
        {
          lastItemPair = pair;
          ListMoveToCore( session, pair, replaceExistingFiles );
        }
      } while( pair != null );

      // If the abort flag was already set or the session had no pairs, nothing was moved and this
      // throws.
      if( lastItemPair != null )
        return lastItemPair.target;
      else
        throw new FileSystemInternalException( "The lastItemPair is null in ListMoveTo" );
    }
  }
}
