/*
 * Sends USER with a user name, "anonymous" by default, and keeps nothing from the server's reply.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class UserFtpCommand : FtpCommand
  {
    public UserFtpCommand( string userName )
    {
      // Null is rejected, but an empty name is accepted and produces "USER " with a trailing
      // space.
      if( userName == null )
        throw new ArgumentNullException( "userName" );

      m_userName = userName;
    }

    public UserFtpCommand()
      : this( "anonymous" )
    {
    }

    protected UserFtpCommand( UserFtpCommand template )
      : base( template )
    {
      m_userName = template.m_userName;
    }


    public override BaseFtpCommand GetCopy()
    {
      return new UserFtpCommand( this );
    }

    public string UserName
    {
      get
      {
        return m_userName;
      }
    }

    public override string ToString()
    {
      return "USER " + m_userName;
    }


    /// <summary>
    /// The base method is not called, so a success reply has no effect here.
    /// </summary>
    protected override void ProcessSuccessReply( FtpCommandChannel commandChannel,
      FtpReply reply )
    {
      // Nothing is kept from the reply.
    }

    private string m_userName = string.Empty;
  }
}
