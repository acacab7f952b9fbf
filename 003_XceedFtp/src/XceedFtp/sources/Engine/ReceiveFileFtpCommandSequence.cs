/*
 * Downloads one file as a single sequence of commands: a transfer type, a data connection, an
 * optional restart at an offset, and the retrieve itself. It also turns the retrieve command's
 * progress into file transfer status events. The retrieve command is kept in a field so callers
 * can read its filenames and so a progress handler can be attached to it. A restart offset is
 * added to every transferred count. The sequence subscribes to the retrieve command's progress
 * when the first FileTransferStatus listener is added and unsubscribes when the last one is
 * removed.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class ReceiveFileFtpCommandSequence : FtpCommandSequence
  {
    #region Constructors 

    public ReceiveFileFtpCommandSequence( TypeFtpCommand typeCommand, DataFtpCommand dataCommand, RestartFtpCommand restartCommand, RetrieveFileFtpCommand retrieveCommand )
      : base( new BaseFtpCommand[] { typeCommand, dataCommand, restartCommand, retrieveCommand } )
    {
      // Only the data and retrieve commands are required; the type and restart commands may be
      // null, and the multiple-file download passes null for the restart.
      if( dataCommand == null )
        throw new ArgumentNullException( "dataCommand" );
      if( retrieveCommand == null )
        throw new ArgumentNullException( "retrieveCommand" );

      m_retrieveCommand = retrieveCommand;
      // Without a restart the offset stays 0. With a restart at offset 1000, 500 bytes received is
      // reported as 1500 transferred, so the status covers the whole file.
      if( restartCommand != null )
        m_offset = restartCommand.Offset;
    }

    protected ReceiveFileFtpCommandSequence( ReceiveFileFtpCommandSequence template )
      : base( template )
    {
      // After base( template ) runs, the retrieve command is looked up among this sequence's own
      // commands instead of being read from the template's field. Event subscribers of the
      // template are not carried over to the copy.
      m_retrieveCommand = this.FindCommand( typeof( RetrieveFileFtpCommand ) ) as RetrieveFileFtpCommand;
      if( m_retrieveCommand == null )
        throw new FtpInternalException( "The ReceiveFileFtpCommandSequence could not be copied." );
    }
    #endregion

    #region Public properties 

    public RetrieveFileFtpCommand RetrieveCommand
    {
      get
      {
        return m_retrieveCommand;
      }
    }

    #endregion

    #region Public methods 

    public override BaseFtpCommand GetCopy()
    {
      return new ReceiveFileFtpCommandSequence( this );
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

    public event FileTransferStatusEventHandler FileTransferStatus
    {
      add
      {
        // The progress handler is attached only when the first non-null listener arrives, so it
        // runs once per progress event however many listeners subscribe.
        if( m_fileTransferStatusStorage == null && value != null )
          m_retrieveCommand.Progression += new ProgressionEventHandler( this.OnProgression );
        m_fileTransferStatusStorage += value;
      }
      remove
      {
        m_fileTransferStatusStorage -= value;
        // Once the last listener is gone, the progress handler is detached and progress is no
        // longer turned into status.
        if( m_fileTransferStatusStorage == null )
          m_retrieveCommand.Progression -= new ProgressionEventHandler( this.OnProgression );
      }
    }

    private void OnFileTransferStatus()
    {
      FileTransferStatusEventHandler fileTransferStatusEvent = m_fileTransferStatusStorage;
      if( fileTransferStatusEvent != null )
      {
        fileTransferStatusEvent( this, m_status );
      }
    }
    #endregion

    #region Protected function 

    protected override bool OnCommandStarting( BaseFtpCommand command )
    {
      RetrieveFileFtpCommand retrieve = command as RetrieveFileFtpCommand;
      if( retrieve != null )
      {
        // Just before the retrieve command runs, the status receives the filenames, one more file
        // in the total and a start time, and then ReceivingFile fires. Every other command goes
        // straight to the base.
        m_status.SetLocalFilename( retrieve.LocalFilename );
        m_status.SetRemoteFilename( retrieve.RemoteFilename );
        m_status.IncrementFilesTotal();
        m_status.SetStart();
        this.OnReceivingFile( retrieve.LocalFilename, retrieve.RemoteFilename );
      }
      return base.OnCommandStarting( command );
    }

    #endregion

    #region Private methods

    private void OnProgression( object sender, ProgressionEventArgs e )
    {
      if( m_fileTransferStatusStorage != null )
      {
        // The file size is known only from the first progress event, so it is stored once as this
        // file's total and added once to the overall byte total.
        if( m_firstProgression )
        {
          m_firstProgression = false;
          m_status.SetBytesTotal( e.Total );
          m_status.AddAllBytesTotal( e.Total );
        }
        m_status.SetBytesTransferred( e.Transferred + m_offset );

        // The completed file is counted before listeners are called, so they see it as
        // transferred. ApplyBytes runs only after they have seen the final numbers.
        if( e.Completed )
          m_status.IncrementFilesTransferred();

        this.OnFileTransferStatus();

        if( e.Completed )
          m_status.ApplyBytes();
      }
    }

    #endregion

    #region Private fields

    private FileTransferStatusEventArgs m_status = new FileTransferStatusEventArgs();

    private FileTransferStatusEventHandler m_fileTransferStatusStorage;

    private RetrieveFileFtpCommand m_retrieveCommand;

    /// <summary>
    /// Starting byte position taken from the restart command; it stays 0 when no restart was given.
    /// </summary>
    private long m_offset;

    /// <summary>
    /// Cleared on the first progress event so the totals are recorded only once.
    /// </summary>
    private bool m_firstProgression = true;

    #endregion 
  }
}
