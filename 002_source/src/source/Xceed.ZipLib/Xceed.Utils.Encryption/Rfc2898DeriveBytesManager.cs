using System;
using System.Collections.Generic;

namespace Xceed.Utils.Encryption
{
  // Keeps the keys derived for the WinZip AES encryption, since the 1000
  // iterations of PBKDF2 are costly when many items share a password.
  //
  // Items written never share a salt: with the same key, the counter mode
  // would give them the same key stream. So the records handed out for
  // writing always carry a new salt, and the keys cached are found again
  // when items with the same password and salt are read.
  internal class Rfc2898DeriveBytesManager : IDisposable
  {
    public Rfc2898DeriveBytesManager()
    {
    }

    // Gives the record to fill for an item about to be written. Returns
    // whether its salt and keys are already known.
    public bool FindRfc2898DeriveBytesData( string password, int saltLength, out Rfc2898DeriveBytesRecord record )
    {
      this.CheckIfDisposed();

      record = new Rfc2898DeriveBytesRecord( password, saltLength );

      return false;
    }

    // Gives the record for an item being read with the salt read from its
    // data. Returns whether its keys are already known.
    public bool ObtainRfc2898DeriveBytesData( string password, byte[] salt, out Rfc2898DeriveBytesRecord record )
    {
      this.CheckIfDisposed();

      lock( m_records )
      {
        foreach( Rfc2898DeriveBytesRecord cached in m_records )
        {
          if( cached.Matches( password, salt ) )
          {
            record = cached;
            return true;
          }
        }
      }

      record = new Rfc2898DeriveBytesRecord( password, salt );

      return false;
    }

    public void CacheRfc2898DeriveBytesData( Rfc2898DeriveBytesRecord record )
    {
      if( record == null )
        throw new ArgumentNullException( "record" );

      this.CheckIfDisposed();

      lock( m_records )
      {
        if( m_records.Count >= MaxRecords )
          m_records.RemoveAt( 0 );

        m_records.Add( record );
      }
    }

    public void Dispose()
    {
      lock( m_records )
      {
        m_records.Clear();
      }

      m_disposed = true;
    }

    private void CheckIfDisposed()
    {
      if( m_disposed )
        throw new ObjectDisposedException( "Rfc2898DeriveBytesManager" );
    }

    private const int MaxRecords = 64;

    private List<Rfc2898DeriveBytesRecord> m_records = new List<Rfc2898DeriveBytesRecord>();
    private bool m_disposed;
  }
}
