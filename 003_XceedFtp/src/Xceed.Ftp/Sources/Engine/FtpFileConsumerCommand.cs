/*
 * Serves as the base for commands that upload a local source over the data channel. The source is
 * fixed at construction as an AbstractFile, a DiskFile built from a path, or a StreamFile wrapping
 * a readable stream. ProcessData later opens it and copies it into the data stream through
 * CopyStream, reporting progress along the way. FtpException passes through unchanged, I/O and
 * file-system failures become FtpIOException, and anything else becomes FtpInternalException.
 */
using System;
using System.IO;
using System.Security.Permissions;
using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Ftp.Engine
{
  internal abstract class BaseStoreFileFtpCommand : FtpDataConsumerCommand
  {
    #region Construction/Destruction

    protected BaseStoreFileFtpCommand( AbstractFile localFile )
    {
      if( localFile == null )
        throw new ArgumentNullException( "localFile" );

      // Existence is checked at construction time, not when the transfer runs.
      if( !localFile.Exists )
        throw new FtpIOException( "The source file does not exist." );

      m_localFile = localFile;
    }

    /// <summary>
    /// This is the name given to the StreamFile that wraps a caller's stream.
    /// </summary>
    public const string StreamLocalFilename = "_stream_file_";
    protected BaseStoreFileFtpCommand( Stream source )
    {
      if( source == null )
        throw new ArgumentNullException( "source" );

      if( !source.CanRead )
        throw new ArgumentException( "The source stream must be readable.", "source" );

      try
      {
        m_localFile = new StreamFile( source, StreamLocalFilename );
      }
      catch( Xceed.FileSystem.FileSystemException e )
      {
        throw new FtpIOException( "The source stream is invalid.", e );
      }
      catch( Exception e )
      {
        throw new FtpInternalException( "Unexpected error while processing source stream.", e );
      }
    }

    protected BaseStoreFileFtpCommand( string localFilename )
    {
      if( localFilename == null )
        throw new ArgumentNullException( "localFilename" );

      if( localFilename.Length == 0 )
        throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

      AbstractFile tempLocalFile = null;

      try
      {
        // A FileSystemException from the path becomes FtpIOException; any other failure becomes
        // FtpInternalException.
        tempLocalFile = new DiskFile( localFilename );
      }
      catch( Xceed.FileSystem.FileSystemException e )
      {
        throw new FtpIOException( "The source filename is invalid.", e );
      }
      catch( Exception e )
      {
        throw new FtpInternalException( "An unexpected error occurred while processing the source filename.", e );
      }

      if( !tempLocalFile.Exists )
        throw new FtpIOException( "The source file does not exist." );

      m_localFile = tempLocalFile;
    }

    /// <summary>
    /// Leaves no source, so LocalFileSize is 0, LocalFilename is empty and ProcessData returns
    /// false.
    /// </summary>
    protected BaseStoreFileFtpCommand()
    {
    }

    protected BaseStoreFileFtpCommand( BaseStoreFileFtpCommand template )
      : base( template )
    {
      m_localFile = template.m_localFile;
    }

    #endregion
    #region Public properties

    public virtual long LocalFileSize
    {
      get
      {
        if( m_localFile == null )
          return 0;

        return m_localFile.Size;
      }
    }

    public virtual string LocalFilename
    {
      get
      {
        if( m_localFile == null )
          return string.Empty;

        return m_localFile.FullName;
      }
    }

    /// <summary>
    /// Returns empty here; derived commands override it with their remote name.
    /// </summary>
    public virtual string RemoteFilename
    {
      get
      {
        return string.Empty;
      }
    }
    #endregion Public properties

    protected override void Dispose( bool disposing )
    {
      try
      {
        if( m_localFile != null )
        {
          // Only drops the reference; the file object itself is not disposed here.
          m_localFile = null;
        }
      }
      finally
      {
        base.Dispose( disposing );
      }
    }

    protected override bool ProcessData( Stream dataStream )
    {
      if( m_localFile == null )
        return false;

      try
      {
        Stream fileStream = null;

        try
        {

          long totalLength = m_localFile.Size;
          // A size of -1 becomes 0, so the progression total is never negative.
          if( totalLength == -1 )
            totalLength = 0;

          ProgressionEventArgs progression = new ProgressionEventArgs( totalLength );

          bool assert = false;
          // On a thread-pool thread reading a DiskFile, read access to that path is asserted only
          // around OpenRead. It is reverted in the finally block whether or not the open succeeds.
          if( System.Threading.Thread.CurrentThread.IsThreadPoolThread && m_localFile is DiskFile )
          {
            FileIOPermission filePermission = new FileIOPermission( FileIOPermissionAccess.Read, m_localFile.FullName );
            filePermission.Assert();
            assert = true;
          }

          try
          {
            fileStream = m_localFile.OpenRead();
          }
          finally
          {
            if( assert )
              System.Security.CodeAccessPermission.RevertAssert();
          }

          // CopyStream closes both streams when it finishes, whether it succeeds or fails.
          this.CopyStream( fileStream, dataStream, progression );
          return true;
        }
        catch
        {
          // On failure, the file stream and data stream are closed here too and TransferEnd is
          // called before the exception is rethrown.
          if( fileStream != null )
            fileStream.Close();

          dataStream.Close();
          this.TransferEnd();

          throw;
        }
        finally
        {
          // TransferEnd runs on every exit, disconnecting the data channel and setting the
          // transfer-complete event that OnCompleting waits on.
          this.TransferEnd();
        }
      }
      catch( Xceed.Ftp.FtpException )
      {
        // FtpException types pass through, while I/O, file-system and other exceptions are wrapped
        // with messages naming the failing side.
        throw;
      }
      catch( System.IO.IOException e )
      {
        throw new FtpIOException( "An error occurred while sending the file to the data channel.", e );
      }
      catch( Xceed.FileSystem.FileSystemException e )
      {
        throw new FtpIOException( "An error occurred while opening or reading the source file.", e );
      }
      catch( Exception e )
      {
        throw new FtpInternalException( "An unexpected error occurred while processing the data.", e );
      }
    }

    private AbstractFile m_localFile;
  }
}
