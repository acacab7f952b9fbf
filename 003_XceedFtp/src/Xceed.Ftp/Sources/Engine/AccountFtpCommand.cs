/*
 * Holds an account name for the ACCT command and renders it as "ACCT " plus the name. The
 * parameterless constructor leaves the name empty, while the other constructor rejects null or
 * empty names.
 */
using System;

namespace Xceed.Ftp.Engine
{
  internal class AccountFtpCommand : FtpCommand
  {
    public AccountFtpCommand( string accountName )
    {
      if( accountName == null )
        throw new ArgumentNullException( "accountName" );

      if( ( accountName.Length == 0 ) )
        throw new ArgumentException( "The account name cannot be empty.", "accountName" );

      m_accountName = accountName;
    }

    public AccountFtpCommand()
    {
    }

    /// <summary>
    /// Copies the name for GetCopy, so the copy sends the same ACCT text.
    /// </summary>
    protected AccountFtpCommand( AccountFtpCommand template ) : base( template )
    {
      m_accountName = template.m_accountName;
    }

    #region Public properties

    public string AccountName
    {
      get
      {
        return m_accountName;
      }
    }
    #endregion

    public override BaseFtpCommand GetCopy()
    {
      return new AccountFtpCommand( this );
    }

    public override string ToString()
    {
      return "ACCT " + m_accountName;
    }

    private string m_accountName = string.Empty;
  }
}
