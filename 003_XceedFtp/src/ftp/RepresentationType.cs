/*
 * Representation types: Ascii is zero, the default value, then Binary and Unknown.
 */
namespace Xceed.Ftp
{
  public enum RepresentationType
  {
    Ascii = 0,
    Binary = 1,
    Unknown = 2
  }
}
