/*
 * Transfer modes: Stream is zero, the default value, and ZLibCompressed is one.
 */
namespace Xceed.Ftp
{
  public enum TransferMode
  {
    Stream = 0,
    ZLibCompressed = 1
  }
}
