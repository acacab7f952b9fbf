using System;
using System.Security.Cryptography;

namespace Xceed.Utils.Encryption
{
  // AES in counter mode as the WinZip AES encryption uses it: the counter is a
  // block-sized little-endian integer starting at 1, each counter block is
  // encrypted with the key to give a block of key stream, and the data is
  // XORed with the key stream. Encrypting and decrypting are the same
  // transformation. The data may come in pieces of any size.
  internal class RijndaelCtrMode : IDisposable
  {
    public RijndaelCtrMode( SymmetricAlgorithm algorithm, byte[] key, int blockSize )
    {
      if( key == null )
        throw new ArgumentNullException( "key" );

      if( blockSize <= 0 )
        throw new ArgumentOutOfRangeException( "blockSize", blockSize, "The block size must be greater than zero." );

      if( algorithm == null )
        algorithm = new RijndaelManaged();

      algorithm.BlockSize = blockSize * 8;
      algorithm.Mode = CipherMode.ECB;
      algorithm.Padding = PaddingMode.None;
      algorithm.Key = key;

      m_algorithm = algorithm;
      m_encryptor = algorithm.CreateEncryptor();
      m_counter = new byte[ blockSize ];
      m_keyStream = new byte[ blockSize ];

      // No key stream is left: the first byte encrypts the counter value 1.
      m_keyStreamIndex = blockSize;
    }

    public void Encrypt( byte[] buffer, int offset, int count )
    {
      if( m_encryptor == null )
        throw new ObjectDisposedException( "RijndaelCtrMode" );

      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 || count < 0 || count > buffer.Length - offset )
        throw new ArgumentOutOfRangeException( "count" );

      int end = offset + count;

      for( int i = offset; i < end; i++ )
      {
        if( m_keyStreamIndex == m_keyStream.Length )
          this.NextKeyStreamBlock();

        buffer[ i ] ^= m_keyStream[ m_keyStreamIndex++ ];
      }
    }

    public void Dispose()
    {
      if( m_encryptor != null )
      {
        m_encryptor.Dispose();
        m_algorithm.Clear();

        Array.Clear( m_keyStream, 0, m_keyStream.Length );

        m_encryptor = null;
        m_algorithm = null;
      }
    }

    private void NextKeyStreamBlock()
    {
      // Little-endian increment.
      for( int i = 0; i < m_counter.Length; i++ )
      {
        if( ++m_counter[ i ] != 0 )
          break;
      }

      m_encryptor.TransformBlock( m_counter, 0, m_counter.Length, m_keyStream, 0 );
      m_keyStreamIndex = 0;
    }

    private SymmetricAlgorithm m_algorithm;
    private ICryptoTransform m_encryptor;
    private byte[] m_counter;
    private byte[] m_keyStream;
    private int m_keyStreamIndex;
  }
}
