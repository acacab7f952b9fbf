namespace Xceed.Ftp.Engine
{
  // The format control of an ASCII representation type (RFC 959, TYPE A N, T or C).
  internal enum RepresentationTypeOption
  {
    /// <summary>
    /// Default is zero, so an unset field or default(RepresentationTypeOption) reads as Default.
    /// </summary>
    Default = 0,
    NonPrint = 1,
    TelnetFormatEffectors = 2,
    CarriageControl = 3
  }
}
