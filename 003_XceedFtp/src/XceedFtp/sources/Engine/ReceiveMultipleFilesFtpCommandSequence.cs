/*
 * Downloads every remote file that matches a mask into a local folder, optionally recursively, by
 * appending commands to itself while it runs. If a remote path is given, it first asks for the
 * current server folder and then changes into the remote path. A nested match sequence raises
 * events for folder changes and matched files, and the handlers append a change-folder command or
 * a per-file receive sequence. One status object accumulates counts and bytes across all files and
 * is reported through FileTransferStatus. Failed downloads go to MultipleFileTransferError
 * listeners, whose chosen action aborts, skips or retries. When the last command completes, a
 * change back to the initial folder is appended.
 */
using System;
using Xceed.FileSystem;

namespace Xceed.Ftp.Engine
{
  internal class ReceiveMultipleFilesFtpCommandSequence : FtpCommandSequence
  {
    #region Constructors 

    public ReceiveMultipleFilesFtpCommandSequence( string remotePath, string remoteMask, AbstractFolder localFolder, bool recursive, bool recreateFolderStructure, IProvideFtpCommands commandProvider, FtpListingParserList parsers )
    {
      if( remotePath == null )
        throw new ArgumentNullException( "remotePath" );
      if( localFolder == null )
        throw new ArgumentNullException( "localFolder" );

      // An empty remotePath keeps the current server folder. Otherwise the current folder is
      // requested first so it can be restored later, and the local target becomes the folder that
      // localFolder.GetFolder( remotePath ) returns.
      if( remotePath.Length > 0 )
      {
        m_currentFolder = new CurrentFolderFtpCommand();
        m_changeFolder = new ChangeFolderFtpCommand( remotePath );
        this.AddCommand( m_currentFolder );
        this.AddCommand( m_changeFolder );

        localFolder = localFolder.GetFolder( remotePath );
      }

      m_matchSequence = new MatchRemoteFilesFtpCommandSequence( remoteMask, localFolder, recursive, recreateFolderStructure, commandProvider, parsers );
      this.AddCommand( m_matchSequence );

      m_commandProvider = commandProvider;
    }

    /// <summary>
    /// Copies only the commands built in the constructor: the optional current-folder and
    /// change-folder commands, plus the match sequence. Commands appended later by the handlers,
    /// the status and event listeners are not copied.
    /// </summary>
    protected ReceiveMultipleFilesFtpCommandSequence( ReceiveMultipleFilesFtpCommandSequence template )
    {
      if( template.m_currentFolder != null )
      {
        m_currentFolder = ( CurrentFolderFtpCommand )template.m_currentFolder.GetCopy();
        this.AddCommand( m_currentFolder );
      }

      if( template.m_changeFolder != null )
      {
        m_changeFolder = ( ChangeFolderFtpCommand )template.m_changeFolder.GetCopy();
        this.AddCommand( m_changeFolder );
      }

      m_matchSequence = ( MatchRemoteFilesFtpCommandSequence )template.m_matchSequence.GetCopy();
      this.AddCommand( m_matchSequence );

      m_commandProvider = template.m_commandProvider;
    }

    #endregion

    #region Public methods 

    public override BaseFtpCommand GetCopy()
    {
      return new ReceiveMultipleFilesFtpCommandSequence( this );
    }

    #endregion

    #region Public events 

    public event TransferringFileEventHandler ReceivingFile;

    private void OnReceivingFile( string localFilename, string remoteFilename )
    {
      TransferringFileEventHandler receivingFileEvent = this.ReceivingFile;
      if( receivingFileEvent != null )
      {
        TransferringFileEventArgs e = new TransferringFileEventArgs( localFilename, remoteFilename );

        receivingFileEvent( this, e );
      }
    }

    public event FileTransferStatusEventHandler FileTransferStatus;

    private void OnFileTransferStatus()
    {
      FileTransferStatusEventHandler fileTransferStatusEvent = this.FileTransferStatus;
      if( fileTransferStatusEvent != null )
      {
        fileTransferStatusEvent( this, m_status );
      }
    }

    /// <summary>
    /// Listeners are kept in a field so the same delegate can be forwarded to the match sequence
    /// when it starts and removed when it is disposed.
    /// </summary>
    public event MultipleFileTransferErrorEventHandler MultipleFileTransferError
    {
      add
      {
        m_multipleFileTransferErrorStorage += value;
      }
      remove
      {
        m_multipleFileTransferErrorStorage -= value;
      }
    }

    /// <summary>
    /// With no listener the result is Abort. Otherwise it is whatever action a listener set on the
    /// event arguments.
    /// </summary>
    private MultipleFileTransferErrorAction OnMultipleFileTransferError( string localItemName, string remoteItemName, FtpItemType remoteItemType, Exception exception )
    {
      MultipleFileTransferErrorEventHandler multipleFileTransferErrorEvent = m_multipleFileTransferErrorStorage;
      if( multipleFileTransferErrorEvent != null )
      {
        MultipleFileTransferErrorEventArgs e = new MultipleFileTransferErrorEventArgs( localItemName, remoteItemName, remoteItemType, exception );

        multipleFileTransferErrorEvent( this, e );

        return e.Action;
      }

      return MultipleFileTransferErrorAction.Abort;
    }

    #endregion

    #region Protected methods 

    protected override bool OnCommandStarting( BaseFtpCommand command )
    {
      ReceiveFileFtpCommandSequence receiveFile = command as ReceiveFileFtpCommandSequence;
      MatchRemoteFilesFtpCommandSequence matchRemoteFiles = command as MatchRemoteFilesFtpCommandSequence;

      if( receiveFile != null )
      {
        // For a per-file receive, the status takes that file's names and the size from the listing
        // (RemoteFileSize) before ReceivingFile fires. For the match sequence, the folder and
        // match handlers are wired just before it runs.
        m_status.SetLocalFilename( receiveFile.RetrieveCommand.LocalFilename );
        m_status.SetRemoteFilename( receiveFile.RetrieveCommand.RemoteFilename );
        m_status.SetBytesTotal( receiveFile.RetrieveCommand.RemoteFileSize );
        m_status.SetStart();
        this.OnReceivingFile( receiveFile.RetrieveCommand.LocalFilename, receiveFile.RetrieveCommand.RemoteFilename );
      }
      else if( matchRemoteFiles != null )
      {
        matchRemoteFiles.ChangingFolder += new ChangingFolderEventHandler( this.OnChangingFolder );
        matchRemoteFiles.RemoteFileMatched += new RemoteFileMatchedEventHandler( this.OnRemoteFileMatched );
        // Forwards the listener delegate as it stands at this moment; listeners added to this
        // sequence afterwards do not reach the match sequence.
        matchRemoteFiles.MultipleFileTransferError += m_multipleFileTransferErrorStorage;
      }

      return true;
    }

    protected override bool OnCommandCompleted( BaseFtpCommand command, FtpReply reply )
    {
      CurrentFolderFtpCommand currentFolder = command as CurrentFolderFtpCommand;
      if( currentFolder != null )
      {
        // Remembers the folder the server reported before the change into remotePath.
        m_initialFolder = currentFolder.CurrentFolder;
      }
      // When LastCommand is true and a folder was recorded, a change back to it is appended. The
      // field is then cleared so the return is appended only once.
      if( this.LastCommand && m_initialFolder != null )
      {
        this.AddCommand( new ChangeFolderFtpCommand( m_initialFolder ) );
        m_initialFolder = null;
      }

      return true;
    }

    protected override bool OnCommandCompleted( BaseFtpCommand command, Exception except )
    {
      // Once aborted, returns immediately without asking the error listeners.
      if( this.Aborted )
      {
        return true;
      }

      ReceiveFileFtpCommandSequence receiveFile = command as ReceiveFileFtpCommandSequence;
      if( receiveFile != null )
      {
        MultipleFileTransferErrorAction action = this.OnMultipleFileTransferError( receiveFile.RetrieveCommand.LocalFilename, receiveFile.RetrieveCommand.RemoteFilename, receiveFile.RetrieveCommand.RemoteFileType, except );

        // Abort returns the same value as a failure of any other command. Ignore records the file
        // as skipped. Retry queues a fresh copy of the file's sequence; the progress handler must
        // be attached again because the copy does not keep the original's subscribers.
        switch( action )
        {
          case MultipleFileTransferErrorAction.Abort:
            return true;
          case MultipleFileTransferErrorAction.Ignore:
            this.SkipFile();
            return false;
          case MultipleFileTransferErrorAction.Retry:
            receiveFile = ( ReceiveFileFtpCommandSequence )receiveFile.GetCopy();
            receiveFile.RetrieveCommand.Progression += new ProgressionEventHandler( this.OnProgression );
            this.InsertCommand( receiveFile );
            return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Undoes the subscriptions made in OnRemoteFileMatched, in the retry path and in
    /// OnCommandStarting, so disposed commands no longer call back into this sequence.
    /// </summary>
    protected override void OnDisposing( BaseFtpCommand command )
    {
      ReceiveFileFtpCommandSequence receiveFile = command as ReceiveFileFtpCommandSequence;
      MatchRemoteFilesFtpCommandSequence matchRemoteFiles = command as MatchRemoteFilesFtpCommandSequence;

      if( receiveFile != null )
      {
        receiveFile.RetrieveCommand.Progression -= new ProgressionEventHandler( this.OnProgression );
      }
      else if( matchRemoteFiles != null )
      {
        matchRemoteFiles.ChangingFolder -= new ChangingFolderEventHandler( this.OnChangingFolder );
        matchRemoteFiles.RemoteFileMatched -= new RemoteFileMatchedEventHandler( this.OnRemoteFileMatched );
        matchRemoteFiles.MultipleFileTransferError -= m_multipleFileTransferErrorStorage;
      }
    }

    #endregion

    #region Private methods 

    private void OnChangingFolder( object sender, ChangingFolderEventArgs e )
    {
      // Each folder change reported by the match sequence becomes a change-folder command appended
      // in the order it arrives.
      this.AddCommand( new ChangeFolderFtpCommand( e.Folder ) );
    }

    private void OnRemoteFileMatched( object sender, RemoteFileMatchedEventArgs e )
    {
      TypeFtpCommand typeCommand = m_commandProvider.GetTypeCommand( false );
      DataFtpCommand dataCommand = m_commandProvider.GetDataCommand();
      // Each matched file becomes its own type, data and retrieve sequence appended at the end,
      // with no restart command.
      RetrieveFileFtpCommand retrieveCommand = new RetrieveFileFtpCommand( e.RemoteFile.Name, e.RemoteFile.Type, e.LocalFile, true );

      // If the size is not valid (-1), we will simply not
      // report the file progression based on the number of 
      // bytes received and written
      if( e.RemoteFile.Size > 0 )
      {
        retrieveCommand.RemoteFileSize = e.RemoteFile.Size;
      }

      retrieveCommand.Progression += new ProgressionEventHandler( this.OnProgression );

      ReceiveFileFtpCommandSequence receiveFileSequence = new ReceiveFileFtpCommandSequence( typeCommand, dataCommand, null, retrieveCommand );
      this.AddCommand( receiveFileSequence );

      // The grand total and file count grow as files are matched, before any of them transfer, so
      // progress can be measured against files still queued.
      m_status.AddAllBytesTotal( e.RemoteFile.Size );
      m_status.IncrementFilesTotal();
    }

    private void OnProgression( object sender, ProgressionEventArgs e )
    {
      // No offset is added because matched files are never restarted. The file's byte total was
      // already set from the listing size in OnCommandStarting.
      m_status.SetBytesTransferred( e.Transferred );

      if( e.Completed )
        m_status.IncrementFilesTransferred();

      this.OnFileTransferStatus();

      if( e.Completed )
        m_status.ApplyBytes();
    }

    private void SkipFile()
    {
      // The bytes left of the failed file count as skipped: a total of 1000 with 300 transferred
      // gives 700 skipped. Nothing is skipped when no bytes remain.
      if( m_status.BytesTotal > m_status.BytesTransferred )
        m_status.SetBytesSkipped( m_status.BytesTotal - m_status.BytesTransferred );

      m_status.IncrementFilesSkipped();

      this.OnFileTransferStatus();

      m_status.ApplyBytes();
    }

    #endregion

    #region Private fields 

    private FileTransferStatusEventArgs m_status = new FileTransferStatusEventArgs();

    private MultipleFileTransferErrorEventHandler m_multipleFileTransferErrorStorage;

    private CurrentFolderFtpCommand m_currentFolder;

    private ChangeFolderFtpCommand m_changeFolder;

    private MatchRemoteFilesFtpCommandSequence m_matchSequence;

    private IProvideFtpCommands m_commandProvider;

    /// <summary>
    /// Server folder to return to at the end; null when there is none or the return is already
    /// queued.
    /// </summary>
    private string m_initialFolder;

    #endregion 
  }
}
