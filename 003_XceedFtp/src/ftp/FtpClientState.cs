/*
 * Encodes each client state as flag bits plus an operation number. ConnectedFlag and BusyFlag come
 * from FtpClientStateFlags, and the multiples of 0x0100 tell one operation from another. A state
 * can therefore be checked against either flag without listing every operation.
 */
namespace Xceed.Ftp
{
  public enum FtpClientState
  {
    /// <summary>
    /// Zero: neither flag set and no operation.
    /// </summary>
    NotConnected = 0,
    /// <summary>
    /// Connected and Busy are bare flags with operation number zero.
    /// </summary>
    Connected = FtpClientStateFlags.ConnectedFlag,
    Busy = FtpClientStateFlags.BusyFlag,
    /// <summary>
    /// Connecting is busy but lacks ConnectedFlag, as the connection does not exist yet.
    /// </summary>
    Connecting = FtpClientStateFlags.BusyFlag | 0x0100,
    /// <summary>
    /// From here on, every state carries both flags. For example, SendingFile and ReceivingFile
    /// differ only in their operation numbers, 0x1000 and 0x0E00.
    /// </summary>
    Disconnecting = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0200,
    Authenticating = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0300,
    LoggingIn = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0400,
    ChangingUser = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0500,
    GettingCurrentFolder = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0600,
    ChangingCurrentFolder = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0700,
    ChangingToParentFolder = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0800,
    CreatingFolder = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0900,
    DeletingFolder = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0A00,
    DeletingFile = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0B00,
    RenamingFile = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0C00,
    GettingFolderContents = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0D00,
    ReceivingFile = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0E00,
    ReceivingMultipleFiles = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x0F00,
    SendingFile = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1000,
    SendingMultipleFiles = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1100,
    SendingCustomCommand = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1200,
    ChangingTransferMode = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1300,
    ChangingDataChannelProtection = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1400,
    ChangingProtectedBufferSize = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1500,
    ClearingCommandChannel = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1600,
    GettingExtendedFeatures = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1700,
    SetMachineListingFacts = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1800,
    GettingSecuredClientNegotiation = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1900,
    InitializingFxpConnection = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1A00,
    FxpSendingFile = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1B00,
    /// <summary>
    /// The operation numbers run from 0x0100 to 0x1C00 without gaps, one per state, so a new state
    /// needs the next free multiple of 0x0100.
    /// </summary>
    FxpReceivingFile = FtpClientStateFlags.ConnectedFlag | FtpClientStateFlags.BusyFlag | 0x1C00
  }
}
