/*
 * Walks a remote folder, optionally recursively, and raises RemoteFileMatched for each file or
 * link matching a mask, paired with the local file of the same name. It reads PWD and lists the
 * mask. If recursive, it then lists the whole folder and appends three commands for each subfolder
 * or link: a CWD in, a nested instance and a CWD back. Nested instances share one event table, so
 * handlers attached at the top fire at every level. Folder changes raise ChangingFolder, and CWD
 * failures ask MultipleFileTransferError whether to abort, skip the subfolder or retry.
 */
using System;
using System.Collections;

using Xceed.FileSystem;

namespace Xceed.Ftp.Engine
{
  internal class MatchRemoteFilesFtpCommandSequence  : FtpCommandSequence
  {
    /// <summary>
    /// The public entry creates a fresh event table; only the private constructor passes an
    /// existing one down to nested levels.
    /// </summary>
    public MatchRemoteFilesFtpCommandSequence( string remoteFileMask,
      AbstractFolder localFolder, bool recursive, bool recreateFolderStructure,
      IProvideFtpCommands commandProvider, FtpListingParserList parsers )
      : this( remoteFileMask, localFolder, recursive, recreateFolderStructure,
      commandProvider, parsers, new Hashtable() )
    {
    }

    private MatchRemoteFilesFtpCommandSequence( string remoteFileMask,
      AbstractFolder localFolder, bool recursive, bool recreateFolderStructure,
      IProvideFtpCommands commandProvider, FtpListingParserList parsers, Hashtable eventList )
      : base( new CurrentFolderFtpCommand() )
    {
      if( remoteFileMask == null )
        throw new ArgumentNullException( "remoteFileMask" );
      if( localFolder == null )
        throw new ArgumentNullException( "localFolder" );
      if( commandProvider == null )
        throw new ArgumentNullException( "commandProvider" );
      if( parsers == null )
        throw new ArgumentNullException( "parsers" );
      if( eventList == null )
        throw new ArgumentNullException( "eventList" );


      m_remoteFileMask = remoteFileMask;
      m_localFolder = localFolder;
      m_recursive = recursive;
      m_recreateFolderStructure = recreateFolderStructure;
      m_commandProvider = commandProvider;
      m_parsers = parsers;
      m_eventList = eventList;
    }

    /// <summary>
    /// A copy starts over with just the PWD command instead of copying queued children. It shares
    /// the template's event table, so handlers attached to either instance fire for both.
    /// </summary>
    protected MatchRemoteFilesFtpCommandSequence( MatchRemoteFilesFtpCommandSequence template )
      : base( new CurrentFolderFtpCommand() )
    {
      m_commandProvider = template.m_commandProvider;
      m_localFolder = template.m_localFolder;
      m_parsers = template.m_parsers;
      m_recreateFolderStructure = template.m_recreateFolderStructure;
      m_recursive = template.m_recursive;
      m_remoteFileMask = template.m_remoteFileMask;
      m_eventList = template.m_eventList;
    }

    public override BaseFtpCommand GetCopy()
    {
      return new MatchRemoteFilesFtpCommandSequence( this );
    }


    /// <summary>
    /// Handlers are stored in the shared m_eventList under a static key instead of a field, which
    /// is what lets nested instances raise them.
    /// </summary>
    public event ChangingFolderEventHandler ChangingFolder
    {
      add
      {
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.ChangingFolderEventKey ] = Delegate.Combine( m_eventList[ MatchRemoteFilesFtpCommandSequence.ChangingFolderEventKey ] as Delegate, value );
      }

      remove
      {
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.ChangingFolderEventKey ] = Delegate.Remove( m_eventList[ MatchRemoteFilesFtpCommandSequence.ChangingFolderEventKey ] as Delegate, value );
      }
    }

    private void OnChangingFolder( string folder )
    {
      // The as cast gives null when no handler is attached, and then nothing is raised.
      ChangingFolderEventHandler handler =
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.ChangingFolderEventKey ] as ChangingFolderEventHandler;

      if( handler != null )
      {
        ChangingFolderEventArgs e = new ChangingFolderEventArgs( folder );
        handler( this, e );
      }
    }

    public event RemoteFileMatchedEventHandler RemoteFileMatched
    {
      add
      {
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.RemoteFileMatchedEventKey ] = Delegate.Combine( m_eventList[ MatchRemoteFilesFtpCommandSequence.RemoteFileMatchedEventKey ] as Delegate, value );
      }

      remove
      {
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.RemoteFileMatchedEventKey ] = Delegate.Remove( m_eventList[ MatchRemoteFilesFtpCommandSequence.RemoteFileMatchedEventKey ] as Delegate, value );
      }
    }

    private void OnRemoteFileMatched( FtpItemInfo remoteFile, AbstractFile localFile )
    {
      RemoteFileMatchedEventHandler handler =
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.RemoteFileMatchedEventKey ] as RemoteFileMatchedEventHandler;

      if( handler != null )
      {
        RemoteFileMatchedEventArgs e = new RemoteFileMatchedEventArgs( remoteFile, localFile );
        handler( this, e );
      }
    }

    public event MultipleFileTransferErrorEventHandler MultipleFileTransferError
    {
      add
      {
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.MultipleFileTransferErrorEventKey ] = Delegate.Combine( m_eventList[ MatchRemoteFilesFtpCommandSequence.MultipleFileTransferErrorEventKey ] as Delegate, value );
      }

      remove
      {
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.MultipleFileTransferErrorEventKey ] = Delegate.Remove( m_eventList[ MatchRemoteFilesFtpCommandSequence.MultipleFileTransferErrorEventKey ] as Delegate, value );
      }
    }

    /// <summary>
    /// Returns the action the handler sets; with no handler attached the answer is Abort.
    /// </summary>
    private MultipleFileTransferErrorAction OnMultipleFileTransferError( string localItemName,
      string remoteItemName, FtpItemType remoteItemType, Exception exception )
    {
      MultipleFileTransferErrorEventHandler handler =
        this.m_eventList[ MatchRemoteFilesFtpCommandSequence.MultipleFileTransferErrorEventKey ] as
          MultipleFileTransferErrorEventHandler;

      if( handler != null )
      {
        MultipleFileTransferErrorEventArgs e =
          new MultipleFileTransferErrorEventArgs( localItemName, remoteItemName,
            remoteItemType, exception );
        handler( this, e );

        return e.Action;
      }
      return MultipleFileTransferErrorAction.Abort;
    }


    /// <summary>
    /// Fires before every CWD runs, including the return to the parent. The base hook is not called
    /// because data channels are handed over inside each nested ListFtpCommandSequence, which runs
    /// as a sequence of its own.
    /// </summary>
    protected override bool OnCommandStarting( BaseFtpCommand command )
    {
      ChangeFolderFtpCommand cfCommand = command as ChangeFolderFtpCommand;
      if( cfCommand != null )
        OnChangingFolder( cfCommand.Folder );

      return true;
    }

    protected override bool OnCommandCompleted( BaseFtpCommand command, FtpReply reply )
    {
      CurrentFolderFtpCommand currenFolder = command as CurrentFolderFtpCommand;
      ListFtpCommandSequence list = command as ListFtpCommandSequence;

      // Inserted to run next, the mask listing comes before anything appended. m_recursing is
      // reset so that its reply is handled as the match pass.
      if( currenFolder != null )
      {
        m_currentFolder = currenFolder.CurrentFolder;
        this.InsertCommand( new ListFtpCommandSequence( m_remoteFileMask, false, m_commandProvider, m_parsers ) );
        m_recursing = false;
      }
      else if( list != null )
      {
        if( !m_recursing )
        {
          // Links count as files here and as folders below, so a link can be both reported and
          // descended into.
          foreach( FtpItemInfo info in list.Items )
          {
            if( ( info.Type == FtpItemType.File ) || ( info.Type == FtpItemType.Link ) )
            {
              // Names with a path separator or a colon, and "." or "..", are skipped because the
              // name is used directly as a local name and a CWD target.
              if( !IsSingleItemName( info.Name ) )
                continue;

              AbstractFile localFile = m_localFolder.GetFile( info.Name );
              this.OnRemoteFileMatched( info, localFile );
            }
          }

          if( m_recursive )
          {
            // An empty path lists the whole current folder rather than the mask, and the flag
            // routes that reply to the recursion branch.
            this.AddCommand( new ListFtpCommandSequence( string.Empty, false, m_commandProvider, m_parsers ) );
            m_recursing = true;
          }
        }
        else
        {
          foreach( FtpItemInfo info in list.Items )
          {
            if( !IsSingleItemName( info.Name ) )
              continue;

            if( ( info.Type == FtpItemType.Folder ) || ( info.Type == FtpItemType.Link ) )
            {
              // Without folder recreation, every level matches into the same local folder.
              AbstractFolder newLocalFolder = m_localFolder;

              if( m_recreateFolderStructure )
                newLocalFolder = newLocalFolder.GetFolder( info.Name );
              // Three commands are appended per subfolder, in this order: CWD in, nested search,
              // CWD back to m_currentFolder. The Ignore case in the error hook relies on that
              // order. For example, subfolders a and b queue CWD a, search, CWD back, then CWD b,
              // search, CWD back.
              this.AddCommand( new ChangeFolderFtpCommand( info.Name, ( info.Type == FtpItemType.Link ) ) );
              // The nested instance gets this level's event table, so the same handlers are raised
              // for the subfolder.
              MatchRemoteFilesFtpCommandSequence recursiveList =
                new MatchRemoteFilesFtpCommandSequence( m_remoteFileMask, newLocalFolder, m_recursive,
                      m_recreateFolderStructure, m_commandProvider, m_parsers, m_eventList );
              this.AddCommand( recursiveList );
              this.AddCommand( new ChangeFolderFtpCommand( m_currentFolder ) );
            }
          }
        }
      }

      return true;
    }

    protected override bool OnCommandCompleted( BaseFtpCommand command, Exception except )
    {
      // After an abort, every failure is rethrown without asking the handler.
      if( this.Aborted )
        return true;

      ChangeFolderFtpCommand changeFolder = command as ChangeFolderFtpCommand;
      if( changeFolder != null )
      {
        MultipleFileTransferErrorAction action = this.OnMultipleFileTransferError( string.Empty,
              changeFolder.Folder, changeFolder.Link ? FtpItemType.Link : FtpItemType.Folder, except );

        // Abort returns true to rethrow. Ignore drops the nested search and return CWD that follow
        // the failed CWD, then continues. Retry queues a copy of the CWD to run next and keeps the
        // commands after it.
        switch( action )
        {
          case MultipleFileTransferErrorAction.Abort:
            return true;

          case MultipleFileTransferErrorAction.Ignore:
            this.RemoveNextCommand( typeof( MatchRemoteFilesFtpCommandSequence ) ).Dispose();
            this.RemoveNextCommand( typeof( ChangeFolderFtpCommand ) ).Dispose();
            return false;

          case MultipleFileTransferErrorAction.Retry:
            this.InsertCommand( changeFolder.GetCopy() );
            return false;

          default:
            break;
        }
      }

      // Any other action, and any failure of a command other than CWD, is swallowed and the
      // sequence continues.
      return false;
    }

    /// <summary>
    /// Accepts a single path segment only. For example, "a.txt" passes, while "", ".", "..", "x/y",
    /// "x\y" and "c:" fail.
    /// </summary>
    private static bool IsSingleItemName( string name )
    {
      return ( name != null ) && ( name.Length > 0 ) && ( name != "." ) && ( name != ".." ) &&
        ( name.IndexOfAny( new char[] { '/', '\\', ':' } ) < 0 );
    }

    /// <summary>
    /// Static object keys give each event its own slot in the shared Hashtable.
    /// </summary>
    private static object ChangingFolderEventKey = new object();
    private static object RemoteFileMatchedEventKey = new object();
    private static object MultipleFileTransferErrorEventKey = new object();

    /// <summary>
    /// Shared by reference between a sequence, its nested instances and its copies.
    /// </summary>
    private Hashtable m_eventList;

    private string m_remoteFileMask = string.Empty;
    /// <summary>
    /// Folder reported by PWD, used as the return target after each subfolder.
    /// </summary>
    private string m_currentFolder = string.Empty;
    private AbstractFolder m_localFolder = null;
    private bool m_recursive = false;
    private bool m_recreateFolderStructure = false;
    private IProvideFtpCommands m_commandProvider = null;
    private FtpListingParserList m_parsers = null;
    /// <summary>
    /// False while waiting for the mask listing, true once the full listing for recursion has been
    /// queued.
    /// </summary>
    private bool m_recursing = false;
  }
}
