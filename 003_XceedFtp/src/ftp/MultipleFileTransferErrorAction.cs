/*
 * Actions to take on an error in a multiple-file transfer; Abort is zero, the default value.
 */
namespace Xceed.Ftp
{
  public enum MultipleFileTransferErrorAction
  {
    Abort = 0,
    Ignore = 1,
    Retry = 2
  }
}
