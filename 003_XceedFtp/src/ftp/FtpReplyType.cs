namespace Xceed.Ftp
{
  public enum FtpReplyType
  {
    // The reply's first line announced more lines and its last line is not received yet.
    Multiline = 0,
    PositivePreliminary = 1,
    PositiveCompletion = 2,
    PositiveIntermediate = 3,
    TransientNegativeCompletion = 4,
    PermanentNegativeCompletion = 5,
    Invalid = 6
  }
}
