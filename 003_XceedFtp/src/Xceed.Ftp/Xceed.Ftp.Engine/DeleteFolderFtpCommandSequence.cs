/*
 * Deletes a remote folder and everything in it by growing its own command list while it runs. It
 * reads the current folder with PWD, enters the target with CWD and lists it. It then queues a
 * DELE for each file and a nested instance for each subfolder, returns to the saved folder and
 * finally sends RMD. Each nested instance starts with its own PWD, so every level returns to its
 * parent before removing its child.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class DeleteFolderFtpCommandSequence : FtpCommandSequence
  {
    public DeleteFolderFtpCommandSequence( string folder,
      IProvideFtpCommands commandProvider, FtpListingParserList parsers )
      : base( new CurrentFolderFtpCommand() )
    {
      if( folder == null )
        throw new ArgumentNullException( "folder" );
      if( folder.Length == 0 )
        throw new ArgumentException( "The folder name cannot be empty.", "folder" );

      if( commandProvider == null )
        throw new ArgumentNullException( "commandProvider" );

      if( parsers == null )
        throw new ArgumentNullException( "parsers" );


      m_folder = folder;
      m_commandProvider = commandProvider;
      m_parsers = parsers;
    }

    protected DeleteFolderFtpCommandSequence( DeleteFolderFtpCommandSequence template )
      : base( template )
    {
      m_commandProvider = template.m_commandProvider;
      m_folder = template.m_folder;
      m_parsers = template.m_parsers;
    }

    public override BaseFtpCommand GetCopy()
    {
      return new DeleteFolderFtpCommandSequence( this );
    }


    protected override bool OnCommandCompleted( BaseFtpCommand command,
      FtpReply reply )
    {
      CurrentFolderFtpCommand currFolder = command as CurrentFolderFtpCommand;
      ChangeFolderFtpCommand changeFolder = command as ChangeFolderFtpCommand;
      ListFtpCommandSequence list = command as ListFtpCommandSequence;

      if( currFolder != null )
      {
        m_currentFolder = currFolder.CurrentFolder;
        m_inTarget = false;

        // InsertCommand places the command at the current index, so it runs next, ahead of
        // anything appended later.
        InsertCommand( new ChangeFolderFtpCommand( m_folder ) );
      }
      else if( changeFolder != null )
      {
        // The first CWD enters the target. The only later CWD is the return to m_currentFolder
        // that is appended after the listing, so by then the contents are gone and the folder
        // itself can be removed.
        if( m_inTarget )
          InsertCommand( new RemoveFolderFtpCommand( m_folder ) );
        else
        {
          m_inTarget = true;
          InsertCommand( new ListFtpCommandSequence( null, false, m_commandProvider, m_parsers ) );
        }
      }
      else if( list != null )
      {
        // Every insert goes to the same index, so queued deletions run in reverse listing order.
        // For example, a listing of f then s runs the nested delete of s, then DELE f, then the
        // appended CWD back, then RMD.
        foreach( FtpItemInfo info in list.Items )
        {
          // Skipping these keeps the sequence from deleting the folder itself or its parent.
          if( ( info.Name == "." ) || ( info.Name == ".." ) )
            continue;

          if( info.Type == FtpItemType.Folder )
            InsertCommand( new DeleteFolderFtpCommandSequence( info.Name, m_commandProvider, m_parsers ) );
          else
            InsertCommand( new DeleteFileFtpCommand( info.Name ) );
        }

        // AddCommand appends, so the return CWD runs only after all the inserted deletions.
        this.AddCommand( new ChangeFolderFtpCommand( m_currentFolder ) );
      }

      return true;
    }

    protected override bool OnCommandCompleted( BaseFtpCommand command,
      Exception except )
    {
      DeleteFileFtpCommand deleteFile = command as DeleteFileFtpCommand;
      // Any failure other than a DELE returns true, which makes Execute rethrow it.
      if( deleteFile == null )
        return true;

      // A name whose DELE fails is retried as a folder deletion. Returning false swallows the
      // exception so the sequence continues.
      InsertCommand( new DeleteFolderFtpCommandSequence( deleteFile.Filename, m_commandProvider, m_parsers ) );
      return false;
    }

    /// <summary>
    /// Tells the CWD into the target apart from the CWD back out.
    /// </summary>
    private bool m_inTarget = false;
    private string m_folder = string.Empty;
    private IProvideFtpCommands m_commandProvider = null;
    private FtpListingParserList m_parsers = null;
    private string m_currentFolder = string.Empty;
  }
}
