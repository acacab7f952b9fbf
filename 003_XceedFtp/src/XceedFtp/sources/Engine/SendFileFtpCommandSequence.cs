/*
 * Uploads one file as a single sequence of commands: transfer type, data connection, optional
 * allocate, then the store command. Progress is reported through FileTransferStatus. The store
 * command is kept in a field so its filenames and size can be read and a progress handler
 * attached. Totals are taken from the local file size when the store starts. The sequence
 * subscribes to the store command's progress when the first listener is added and unsubscribes
 * when the last one is removed. Child commands are not disposed right after each one executes.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class SendFileFtpCommandSequence : FtpCommandSequence
  {
    #region Constructors 

    public SendFileFtpCommandSequence( TypeFtpCommand typeCommand, DataFtpCommand dataCommand, AllocateFtpCommand allocCommand, BaseStoreFileFtpCommand storeCommand )
      : base( new BaseFtpCommand[] { typeCommand, dataCommand, allocCommand, storeCommand } )
    {
      // Only the data and store commands are checked; the type and allocate commands may be null.
      if( dataCommand == null )
        throw new ArgumentNullException( "dataCommand" );
      if( storeCommand == null )
        throw new ArgumentNullException( "storeCommand" );

      m_storeCommand = storeCommand;
    }

    protected SendFileFtpCommandSequence( SendFileFtpCommandSequence template )
      : base( template )
    {
      // The lookup uses the base store type, so whichever store command subclass was copied is
      // found.
      m_storeCommand = this.FindCommand( typeof( BaseStoreFileFtpCommand ) ) as BaseStoreFileFtpCommand;
      if( m_storeCommand == null )
        throw new FtpInternalException( "The SendFileFtpCommandSequence could not be copied." );
    }

    #endregion

    #region Public properties 

    public BaseStoreFileFtpCommand StoreCommand
    {
      get
      {
        return m_storeCommand;
      }
    }
    #endregion

    #region Public methods 

    public override BaseFtpCommand GetCopy()
    {
      return new SendFileFtpCommandSequence( this );
    }

    #endregion

    #region Public events 

    public event TransferringFileEventHandler SendingFile;

    private void OnSendingFile( string localFilename, string remoteFilename )
    {
      TransferringFileEventHandler sendingFileEvent = this.SendingFile;
      if( sendingFileEvent != null )
      {
        TransferringFileEventArgs e = new TransferringFileEventArgs( localFilename, remoteFilename );

        sendingFileEvent( this, e );
      }
    }

    public event FileTransferStatusEventHandler FileTransferStatus
    {
      add
      {
        // The progress handler is attached only for the first non-null listener, so it runs once
        // per progress event.
        if( m_fileTransferStatusStorage == null && value != null )
          m_storeCommand.Progression += new ProgressionEventHandler( this.OnProgression );
        m_fileTransferStatusStorage += value;
      }
      remove
      {
        m_fileTransferStatusStorage -= value;
        // Detaching once no listener remains stops the status updates.
        if( m_fileTransferStatusStorage == null )
          m_storeCommand.Progression -= new ProgressionEventHandler( this.OnProgression );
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

    #region Protected methods 

    protected override bool OnCommandStarting( BaseFtpCommand command )
    {
      BaseStoreFileFtpCommand store = command as BaseStoreFileFtpCommand;
      if( store != null )
      {
        // Unlike a download, the local file's size is known before sending, so this file's total
        // and the overall total are both set here, before any progress arrives.
        m_status.SetLocalFilename( store.LocalFilename );
        m_status.SetRemoteFilename( store.RemoteFilename );
        m_status.SetBytesTotal( store.LocalFileSize );
        m_status.AddAllBytesTotal( store.LocalFileSize );
        m_status.IncrementFilesTotal();
        m_status.SetStart();
        this.OnSendingFile( store.LocalFilename, store.RemoteFilename );
      }
      return base.OnCommandStarting( command );
    }

    protected override bool DisposeChildCommandsRightAfterExecution
    {
      get
      {
        return false;
      }
    }
    #endregion

    #region Private methods 

    /// <summary>
    /// Uploads have no restart, so transferred bytes are reported as they are.
    /// </summary>
    private void OnProgression( object sender, ProgressionEventArgs e )
    {
      if( m_fileTransferStatusStorage != null )
      {
        m_status.SetBytesTransferred( e.Transferred );

        // The completed file is counted before listeners are called, and ApplyBytes runs only
        // after they have seen the final figures.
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

    private BaseStoreFileFtpCommand m_storeCommand;

    #endregion 
  }
}
