namespace Xceed.Ftp.Engine
{
  using System;
  using System.IO;
  using System.Net.Security;
  using System.Reflection;

  // The SslStream of a data connection: closing it ends the TLS session (close_notify) before
  // the FtpDataChannelStream below half-closes the connection, as servers that wait for the
  // close_notify before their transfer reply need.
  internal class FtpDataSslStream : SslStream
  {
    public FtpDataSslStream( Stream innerStream, bool leaveInnerStreamOpen, RemoteCertificateValidationCallback userCertificateValidationCallback, LocalCertificateSelectionCallback userCertificateSelectionCallback )
      : base( innerStream, leaveInnerStreamOpen, userCertificateValidationCallback, userCertificateSelectionCallback )
    {
      // Mono's ShutdownAsync sends the close_notify only when the stream's settings ask for it
      // (MonoTlsSettings.SendCloseNotify, internal); other runtimes send it and have no such field.
      FieldInfo settingsField = typeof( SslStream ).GetField( "settings", BindingFlags.NonPublic | BindingFlags.Instance );
      object settings = ( settingsField == null ) ? null : settingsField.GetValue( this );
      PropertyInfo sendCloseNotify = ( settings == null ) ? null : settings.GetType().GetProperty( "SendCloseNotify", BindingFlags.NonPublic | BindingFlags.Instance );
      if( sendCloseNotify != null )
        sendCloseNotify.SetValue( settings, true, null );
    }

    protected override void Dispose( bool disposing )
    {
      try
      {
        if( disposing )
          this.ShutdownAsync().Wait();
      }
      catch( Exception )
      {
      }
      finally
      {
        base.Dispose( disposing );
      }
    }
  }
}
