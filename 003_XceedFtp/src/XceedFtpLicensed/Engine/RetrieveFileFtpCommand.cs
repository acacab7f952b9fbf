/*
 * Downloads one remote file with RETR into a local target: a disk path, an AbstractFile, a
 * writable stream wrapped as a StreamFile, or no target at all. Preliminary replies are scanned
 * for a byte count in parentheses, which feeds progress reporting. ProcessData then creates or
 * opens the local file and copies the data stream into it, running TransferEnd in every case.
 * Errors leaving ProcessData become FtpIOException for I/O and file-system failures and
 * FtpInternalException for anything else, while FtpException passes through unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;

using Xceed.FileSystem;
using Xceed.Ftp;

using Xceed.Utils.Exceptions;

namespace Xceed.Ftp.Engine
{
  internal class RetrieveFileFtpCommand : FtpDataConsumerCommand
  {
    // To retrieve a file to a stream.
    public const string StreamLocalFilename = "_stream_file_";

    private FtpItemType m_remoteFileType;
    private AbstractFile m_localFile;
    private long m_fileSize;

    private string m_remoteFilename = string.Empty;
    private bool m_overwrite        = true;
    /// <summary>
    /// Matches a reply with parentheses that open with a number, such as "150 Opening data
    /// connection for a.txt (1024 bytes).", whose size group is 1024. ExplicitCapture keeps only
    /// the named group.
    /// </summary>
    private Regex m_fileSizeRegex   = new Regex( @"^.+\((?<size>[0-9]+).*\).*$", RegexOptions.ExplicitCapture | RegexOptions.Compiled );

    public RetrieveFileFtpCommand( string remoteFilename, FtpItemType remoteFileType, AbstractFile localFile, bool overwrite )
      : base()
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      // Only this constructor sets the remote file type; the others leave it at the enum's default
      // value.
      if ( !Enum.IsDefined( typeof( FtpItemType ), remoteFileType ) )
        throw new ArgumentException( "The remote file type is invalid.", "remoteFileType" );

      if ( localFile == null )
        throw new ArgumentNullException( "localFile" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
      m_remoteFileType = remoteFileType;
      m_localFile = localFile;
      m_overwrite = overwrite;
    }

    public RetrieveFileFtpCommand( string remoteFilename, AbstractFile localFile, bool overwrite )
      : base()
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if ( localFile == null )
        throw new ArgumentNullException( "localFile" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
      m_localFile = localFile;
      m_overwrite = overwrite;
    }

    public RetrieveFileFtpCommand( string remoteFilename, string localFilename, bool overwrite )
      : base()
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if( localFilename == null )
        throw new ArgumentNullException( "localFilename" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      if( localFilename.Length == 0 )
        throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

      // The ArgumentException catch comes before the general catch, so argument errors pass
      // through unchanged instead of being wrapped as FtpInternalException.
      try
      {
        AbstractFile localFile = new DiskFile(localFilename);

        m_localFile = localFile;
        m_remoteFilename = remoteFilename;
        m_overwrite = overwrite;
      }
      catch ( FileSystemException ex )
      {
        throw new FtpIOException( "The destination filename is invalid.", ex );
      }
      catch ( ArgumentException )
      {
        throw;
      }
      catch ( Exception ex )
      {
        throw new FtpInternalException( "Unexpected error while processing destination filename.", ex );
      }
    }

    public RetrieveFileFtpCommand( string remoteFilename, Stream destination )
      : base()
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if ( destination == null )
        throw new ArgumentNullException( "destination" );

      if ( !destination.CanWrite )
        throw new ArgumentException( "The destination stream must be writable.", "destination" );

      try
      {
        AbstractFile localFile = new StreamFile( destination, StreamLocalFilename );

        m_localFile = localFile;
        m_remoteFilename = remoteFilename;
        // Stream targets always pass false to OpenWrite.
        m_overwrite = false;
      }
      catch ( FileSystemException ex )
      {
        throw new FtpIOException( "The destination stream is invalid.", ex );
      }
      catch ( Exception ex )
      {
        throw new FtpInternalException( "Unexpected error while processing destination stream.", ex );
      }
    }

    /// <summary>
    /// No local file is set here, so ProcessData returns false and no data is written.
    /// </summary>
    public RetrieveFileFtpCommand( string remoteFilename )
      : base()
    {
      if ( remoteFilename == null )
        throw new ArgumentNullException( "remoteFilename" );

      if ( remoteFilename.Length == 0 )
        throw new ArgumentException( "The remote filename cannot be empty.", "remoteFilename" );

      m_remoteFilename = remoteFilename;
    }

    /// <summary>
    /// RemoteFileSize is not copied, so the copy starts at 0 and takes its size from its own
    /// preliminary reply.
    /// </summary>
    protected RetrieveFileFtpCommand( RetrieveFileFtpCommand template )
      : base( template )
    {
      m_localFile = template.m_localFile;
      m_remoteFilename = template.m_remoteFilename;
      m_remoteFileType = template.m_remoteFileType;
      m_overwrite = template.m_overwrite;
    }

    public virtual string LocalFilename
    {
      get
      {
        if ( m_localFile == null )
          return string.Empty;

        return m_localFile.FullName;
      }
    }

    public virtual string RemoteFilename
    {
      get
      {
        return m_remoteFilename;
      }
    }

    public virtual long RemoteFileSize
    {
      get
      {
        return m_fileSize;
      }
      set
      {
        // Setting a nonzero size beforehand stops ParseFileSize from replacing it.
        if ( value < 0 )
          ThrowException.ThrowArgumentOutOfRangeException( "RemoteFileSize", value, "The remote file's size cannot be negative." );

        m_fileSize = value;
      }
    }

    public FtpItemType RemoteFileType
    {
      get
      {
        return m_remoteFileType;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new RetrieveFileFtpCommand( this );
    }

    public override string ToString()
    {
      return "RETR " + m_remoteFilename;
    }

    protected override void Dispose( bool disposing )
    {
      try
      {
        // Only the reference is dropped; the file object is not closed. After this, ProcessData
        // returns false.
        if ( m_localFile != null )
        {
          m_localFile = null;
        }
      }
      finally
      {
        base.Dispose( disposing );
      }
    }

    protected override void ProcessPreliminaryReply( FtpCommandChannel commandChannel, FtpReply reply )
    {
      // Runs on every preliminary reply, but parsing stops changing anything once a nonzero size
      // is known.
      ParseFileSize( reply.Message );

      base.ProcessPreliminaryReply( commandChannel, reply );
    }

    protected override bool ProcessData( Stream dataStream )
    {
      if ( m_localFile == null )
        return false;

      try
      {
        Stream destination = null;

        try
        {
          ProgressionEventArgs eventArgs = new ProgressionEventArgs( m_fileSize );

          // When the thread belongs to the ThreadPool (passive mode + .EndRetrieve),
          // the local Directories are not granted anymore for file creation (.EndStore).
          bool assert = false;
          // On a thread-pool thread, a disk download gets an asserted FileIOPermission on the file
          // and its folder, covering Create and OpenWrite. The finally reverts the assert before
          // copying starts.
          try
          {
            if ( Thread.CurrentThread.IsThreadPoolThread && ( m_localFile is DiskFile ) )
            {
              try
              {
                new FileIOPermission( FileIOPermissionAccess.AllAccess, new String[] { Path.GetDirectoryName( m_localFile.FullName ), m_localFile.FullName } ).Assert();
              }
              catch ( PathTooLongException ex )
              {
                throw new FileSystemIOException( "The parent's full name is too long for local file : " + m_localFile.FullName, m_localFile, ex );
              }
              assert = true;
            }

            if ( !m_localFile.Exists )
            {
              m_localFile.Create();
            }

            destination = m_localFile.OpenWrite( m_overwrite );
          }
          finally
          {
            if ( assert )
              CodeAccessPermission.RevertAssert();
          }

          CopyStream( dataStream, destination, eventArgs );

          return true;
        }
        catch
        {
          // On failure, both the destination and the data stream are closed before rethrowing.
          // TransferEnd runs in every case.
          if ( destination != null )
            destination.Close();

          dataStream.Close();

          throw;
        }
        finally
        {
          TransferEnd();
        }
      }
      catch ( FtpException )
      {
        throw;
      }
      catch ( IOException ex )
      {
        throw new FtpIOException( "An error occurred while receiving the file from the data channel.", ex );
      }
      catch ( FileSystemException ex )
      {
        throw new FtpIOException( "An error occurred while opening or writing to the destination file.", ex );
      }
      catch ( Exception ex )
      {
        throw new FtpInternalException( "An unexpected error occurred while processing the data.", ex );
      }
    }

    private void ParseFileSize( string message )
    {
      // A size already known from an earlier reply or from the setter is kept. A number too large
      // for long fails to parse and is ignored, leaving 0.
      if ( m_fileSize == 0 )
      {
        Match match = m_fileSizeRegex.Match( message );
        if ( match.Success )
        {
          Group group = match.Groups[ "size" ];
          if ( group.Success )
          {
            try
            {
              m_fileSize = long.Parse( group.Value, NumberStyles.None, CultureInfo.InvariantCulture );
            }
            catch
            {
            }
          }
        }
      }
    }

  }
}
