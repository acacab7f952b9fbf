/*
 * Encrypts and decrypts buffers one byte at a time with a stream cipher built on three 32-bit
 * keys. The keys start from fixed constants, are stirred by the UTF-8 password, and then advance
 * with every plaintext byte. Each instance first processes a 12-byte header: the writing
 * constructor fills it randomly, stamps the user seed into it, and encrypts it for the caller,
 * while the reading constructor pulls it from the stream, decrypts it and checks the seed byte.
 * The key state carries over from the header, so later Crypt or Decrypt calls on the same instance
 * must follow it in stream order.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  internal class ZCrypt
  {
    //Methods****************************************************************
    public ZCrypt( Stream stream, string password, long userSeed )
    {
      m_zcrypt.Password = password;
      m_zcrypt.UserSeed = userSeed;

      m_zcrypt.Header = new byte[ HeaderLength ];

      this.ReadHeader( stream );
    }

    /// <summary>
    /// The header returned here must be written ahead of any data this instance encrypts
    /// afterwards.
    /// </summary>
    public ZCrypt( string password, long userSeed, out byte[] header )
    {
      m_zcrypt.Password = password;
      m_zcrypt.UserSeed = userSeed;

      m_zcrypt.Header = new byte[ HeaderLength ];

      this.WriteHeader();

      header = m_zcrypt.Header;
    }

    /// <summary>
    /// The mask is taken before the keys advance, and the keys advance on the plaintext byte before
    /// it is overwritten. This mirrors Decrypt, so both sides walk the same key sequence.
    /// </summary>
    public void Crypt( byte[] buffer, int offset, int count )
    {
      for( int byteSetter = offset; byteSetter < ( count + offset ); byteSetter++ )
      {
        byte mask = this.DecryptByte();
        this.UpdateKeys( buffer[ byteSetter ] );

        buffer[ byteSetter ] = (byte) ( mask ^ buffer[ byteSetter ] );
      }
    }

    /// <summary>
    /// The keys advance on the recovered plaintext, so bytes must be decrypted in the order they
    /// were encrypted.
    /// </summary>
    public void Decrypt( byte[] buffer, int offset, int count )
    {
      for( int byteSetter = offset; byteSetter < ( count + offset ); byteSetter++ )
      {
        buffer[ byteSetter ] = (byte) ( buffer[ byteSetter ] ^ this.DecryptByte() );

        this.UpdateKeys( buffer[ byteSetter ] );
      }
    }

    private void ReadHeader( Stream stream )
    {
      int bytesRead;
      int offset = 0;
      int readLength = HeaderLength;

      // Read may return fewer bytes than asked for, hence the loop; if the stream ends early, the
      // unread header bytes stay zero.
      do
      {
        bytesRead = stream.Read( m_zcrypt.Header, offset, readLength );

        offset += bytesRead;
        readLength -= bytesRead;
      }
      while( bytesRead > 0 && readLength > 0 );

      this.InitializeKeys();

      this.Decrypt( m_zcrypt.Header, 0, HeaderLength );


      // Only byte 11 is compared: with seed 0x1234 it must decrypt to 0x12.
      if( (long) ( m_zcrypt.Header[ 11 ] ) != ( ( m_zcrypt.UserSeed >> 8 ) & 0xFF ) )
      {
        throw new ZCryptException( "Invalid decryption Password" );
      }
    }

    private void WriteHeader()
    {
      this.RandomizeHeader();
      this.InitializeKeys();
      this.Crypt( m_zcrypt.Header, 0, HeaderLength );
    }

    private byte DecryptByte()
    {
      // Only the low 16 bits of Keys[2] survive the cast. For example, low bits 0x0005 give val 7,
      // then 7*6=42, and 42>>8 yields mask 0.
      ushort val = (ushort) ( m_zcrypt.Keys[ 2 ] | 2 );
      return (byte) ( ( (ushort) ( val * ( val ^ 1 ) ) >> 8 ) & 0xFF );
    }

    private void RandomizeHeader()
    {
      using( RandomNumberGenerator random = RandomNumberGenerator.Create() )
      {
        random.GetBytes( m_zcrypt.Header );
      }

      // Seed 0x1234 puts 0x34 in byte 10 and 0x12 in byte 11, replacing the random bytes there
      // before encryption.
      m_zcrypt.Header[ 10 ] = (byte) ( m_zcrypt.UserSeed & 0xFF );
      m_zcrypt.Header[ 11 ] = (byte) ( ( m_zcrypt.UserSeed >> 8 ) & 0xFF );
    }

    private void InitializeKeys()
    {
      Encoding encoding = Encoding.UTF8;
      byte[] passwordBytes = encoding.GetBytes( m_zcrypt.Password );

      // The keys are rebuilt from the same constants on each call, and an empty password leaves
      // them at those constants.
      m_zcrypt.Keys = new uint[ 3 ];
      m_zcrypt.Keys[ 0 ] = 0x12345678;
      m_zcrypt.Keys[ 1 ] = 0x23456789;
      m_zcrypt.Keys[ 2 ] = 0x34567890;

      if( m_zcryptFast[ m_zcrypt.Keys[ 1 ] % 16 ] == 0 )
        throw new ZCryptException( "Cannot initialize random encryption header" );

      for( int c = 0; c < passwordBytes.Length; c++ )
      {
        this.UpdateKeys( passwordBytes[ c ] );
      }
    }

    private void UpdateKeys( byte b )
    {
      m_zcrypt.Keys[ 0 ] = ChecksumStream.UniqueCrc32( m_zcrypt.Keys[ 0 ], b );
      // The low byte of the new Keys[0] feeds Keys[1], and the top byte of Keys[1] feeds Keys[2],
      // so every byte influences all three keys.
      m_zcrypt.Keys[ 1 ] += ( m_zcrypt.Keys[ 0 ] & 0xFF );
      m_zcrypt.Keys[ 1 ] = m_zcrypt.Keys[ 1 ] * 0x8088405 + 1;
      m_zcrypt.Keys[ 2 ] = ChecksumStream.UniqueCrc32( m_zcrypt.Keys[ 2 ], ( ( m_zcrypt.Keys[ 1 ] ) >> 24 ) );
    }

    //Data*******************************************************************
    private static byte[] m_zcryptFast = new byte[]
{ 201,      247,     24,    143, 138,     30,    93,  42,
  246,      12,    105,     25,  62,     11,    47, 219,
  218,     143,     42,    248, 141,     29,   106,  41,
  225,      11,     96,     32,  71,     78,    42, 231,
  230,     250,     95,    230, 188,     27,    92,  44,
  224,      12,    105,     35,  62,     53,    43, 159,
  237,     204,     45,    251, 255,     30,    93,  94,
  235,      55,     92,     94, 118,     11,    25, 216,
  217,     143,     21,    244, 143,    111,   101,  29,
  224,       8,    110,     46, 125,     11,    25, 161,
  157,     212,     43,    143, 132,     26,    27, 123,
  238,      63,    112,     44,  69,     55,    38, 235,
  157,     183,     26,    180, 255,     93,    43, 110,
  172,      79,     36,     94, 118,     11,    25, 216,
  217,     143,     10,    254, 185,     27,   114,  29,
  237,       8,     27,       5,  64,     11,    96 };

    //TypeDef****************************************************************
    private struct zcryptStructure
    {
      public uint[] Keys;
      public byte[] Header;
      public string Password;
      /// <summary>
      /// Only its two low bytes are used, and only in the header.
      /// </summary>
      public long UserSeed;
    }

    //Constants **************************************************************
    private const ushort HeaderLength = 12;

    //Memebers ***************************************************************
    private zcryptStructure m_zcrypt;
  }
}
