/*
 * Delegate for handlers that receive a sender and FileTransferStatusEventArgs.
 */
namespace Xceed.Ftp
{
  public delegate void FileTransferStatusEventHandler( object sender, FileTransferStatusEventArgs e );
}
