namespace Xceed.Ftp.Engine
{
  // Hands the command sequences the commands that depend on the client's settings.
  internal interface IProvideFtpCommands
  {
    ListingMethod ListingMethod { get; }

    /// <summary>
    /// forceAscii true asks for an ASCII type command whatever the client's settings.
    /// </summary>
    TypeFtpCommand GetTypeCommand( bool forceAscii );

    DataFtpCommand GetDataCommand();
  }
}
