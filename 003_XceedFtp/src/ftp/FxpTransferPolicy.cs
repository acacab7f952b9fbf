/*
 * Flags for the FXP transfer directions accepted; combine both for either.
 */
using System;

namespace Xceed.Ftp
{
  [Flags]
  public enum FxpTransferPolicy
  {
    None = 0,
    AcceptIncomingTransfers = 1,
    AcceptOutgoingTransfers = 2
  }
}
