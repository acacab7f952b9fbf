/*
 * Sends PASS with the given password, or with "guest" from the parameterless constructor. A null
 * password is rejected; an empty one is allowed.
 */
using System;
using Xceed.Ftp;

namespace Xceed.Ftp.Engine
{
  internal class PasswordFtpCommand : FtpCommand
  {
    /// <summary>
    /// Holds the text sent after PASS, which ToString puts into the command line unchanged.
    /// </summary>
    private string m_password      = string.Empty;

    public PasswordFtpCommand( string password )
      : base()
    {
      if( password == null )
        throw new ArgumentNullException( "password" );

      m_password = password;
    }

    public PasswordFtpCommand()
      : this( "guest" )
    {
    }

    protected PasswordFtpCommand( PasswordFtpCommand template )
      : base( template )
    {
      m_password = template.m_password;
    }

    public string Password
    {
      get
      {
        return m_password;
      }
    }

    public override BaseFtpCommand GetCopy()
    {
      return new PasswordFtpCommand( this );
    }

    public override string ToString()
    {
      // Returns the password that will be sent to an FTP server.
      return "PASS " + m_password;
    }

    /// <summary>
    /// The base call is left out, so any success reply ends the command without further processing.
    /// </summary>
    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel,
                                                 FtpReply reply )
    {
      // Success can either send a 230 or 202 reply (202 = not needed...)
    }
  }
}
