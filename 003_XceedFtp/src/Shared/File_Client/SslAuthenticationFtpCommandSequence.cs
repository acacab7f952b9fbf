/*
 * Groups the security negotiation commands into one sequence: an authentication command, which is
 * required, then an optional protected-buffer-size command and an optional data-channel-protection
 * command. The protection command is allowed only together with a size command. Copies are built
 * through the base template constructor.
 */
using System;

namespace Xceed.Ftp.Engine
{
	internal class SslAuthenticationFtpCommandSequence : FtpCommandSequence
	{
		public SslAuthenticationFtpCommandSequence( AuthenticationFtpCommand authenticationCommand,
			ProtectedBufferSizeFtpCommand sizeCommand,
			DataChannelProtectionFtpCommand protectionCommand )
		: base( new BaseFtpCommand[] { authenticationCommand, sizeCommand, protectionCommand } )
		{
			if( authenticationCommand == null )
				throw new ArgumentNullException( "authenticationCommand" );

			if( sizeCommand == null && protectionCommand != null )
				throw new ArgumentNullException( "sizeCommand" );
		}

		protected SslAuthenticationFtpCommandSequence( SslAuthenticationFtpCommandSequence template )
			: base( template )
		{
		}

		public override BaseFtpCommand GetCopy()
		{
			return new SslAuthenticationFtpCommandSequence( this );
		}
	}
}
