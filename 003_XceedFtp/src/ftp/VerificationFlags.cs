/*
 * A flags enum whose only value, None, is zero.
 */
using System;

namespace Xceed.Ftp
{
  [Flags]
  public enum VerificationFlags
  {
    None = 0
  }
}
