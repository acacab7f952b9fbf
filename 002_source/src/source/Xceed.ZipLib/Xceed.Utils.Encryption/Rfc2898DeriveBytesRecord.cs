using System;

namespace Xceed.Utils.Encryption
{
  // The keys derived from a password and a salt by PBKDF2 (RFC 2898) for the
  // WinZip AES encryption: the encryption key, the authentication key and the
  // two bytes of the password verifier.
  internal class Rfc2898DeriveBytesRecord
  {
    public Rfc2898DeriveBytesRecord( string password, int saltLength )
      : this( password, new byte[ saltLength ] )
    {
    }

    public Rfc2898DeriveBytesRecord( string password, byte[] salt )
    {
      if( password == null )
        throw new ArgumentNullException( "password" );

      if( salt == null )
        throw new ArgumentNullException( "salt" );

      m_password = password;
      m_salt = salt;
    }

    public string Password
    {
      get
      {
        return m_password;
      }
    }

    public byte[] Salt
    {
      get
      {
        return m_salt;
      }
    }

    public byte[] EncryptionKey
    {
      get
      {
        return m_encryptionKey;
      }
      set
      {
        m_encryptionKey = value;
      }
    }

    public byte[] AuthenticationKey
    {
      get
      {
        return m_authenticationKey;
      }
      set
      {
        m_authenticationKey = value;
      }
    }

    public byte[] VerifierKey
    {
      get
      {
        return m_verifierKey;
      }
      set
      {
        m_verifierKey = value;
      }
    }

    // Whether this record was made from the password and the salt given.
    public bool Matches( string password, byte[] salt )
    {
      if( !string.Equals( m_password, password, StringComparison.Ordinal ) )
        return false;

      if( salt == null || salt.Length != m_salt.Length )
        return false;

      for( int i = 0; i < salt.Length; i++ )
      {
        if( salt[ i ] != m_salt[ i ] )
          return false;
      }

      return true;
    }

    private string m_password;
    private byte[] m_salt;
    private byte[] m_encryptionKey;
    private byte[] m_authenticationKey;
    private byte[] m_verifierKey;
  }
}
