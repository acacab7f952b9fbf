/*
 * Internal delegate for handlers that receive a sender and ChangingFolderEventArgs.
 */
namespace Xceed.Ftp.Engine
{
  internal delegate void ChangingFolderEventHandler( object sender, ChangingFolderEventArgs e );
}
