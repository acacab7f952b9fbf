/*
 * Encrypts data written to it, or applies the same keyed transform to data read from it, using an
 * AES key derived from a password and salt, with the mode fixed by the writing flag. The
 * constructor obtains an encryption key, an authentication key and a two-byte password verifier,
 * either from a cache manager or directly through PBKDF2 (Rfc2898DeriveBytes). When writing, it
 * queues salt plus verifier as a header; when reading, it consumes them from the inner stream and
 * checks the verifier. Write emits that header before the first non-empty block, then transforms
 * in place and feeds the result to HMAC-SHA1; Read feeds HMAC first and transforms after, so both
 * sides authenticate the stored bytes. Dispose completes the exchange: when writing it appends a
 * truncated HMAC, and when reading it compares the HMAC with the stored footer, then it closes the
 * inner stream.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Xceed.Utils;
using Xceed.Compression.Formats;
using Xceed.Utils.Encryption;
using Xceed.Utils.Streams;
using Xceed.Utils.Exceptions;

namespace Xceed.Zip
{
    /// <summary>
    /// The writing flag fixes the mode for the object's lifetime: m_footerStream is non-null only
    /// in read mode, and CanRead, CanWrite, Flush and the Read and Write guards all test it.
    /// </summary>
    class AesEncryptionStream : Stream, IPassThroughStream
    {
        private bool m_disposed;
        private Stream m_innerStream;
        private HeaderFooterStream m_footerStream;

        private RijndaelCtrMode m_rijndael;
        private HMACSHA1 m_hmacSha1;

        private bool m_computeAuthenticationCode;
        private byte[] m_authenticationKey;
        /// <summary>
        /// Holds salt followed by verifier until the first non-empty Write or Dispose sends it to
        /// the inner stream; it is set to null once sent, and Dispose relies on that to know the
        /// header is out.
        /// </summary>
        private MemoryStream m_header;

        /// <summary>
        /// Length of authentication code in footer.
        /// </summary>
        public const int AuthenticationCodeLength = 10; // first 10 bytes of the HMAC-SHA1 authentication value

        /// <summary>
        /// Every overload forwards to the seven-argument constructor; those without
        /// computeAuthenticationCode pass true, and an omitted manager is passed as null, so no
        /// cache is consulted and RijndaelCtrMode receives a null algorithm.
        /// </summary>
        public AesEncryptionStream(
           Stream innerStream,
           string password,
           int strength,
           bool writing
           ) : this( innerStream,
                     null,
                     null,
                     password,
                     strength,
                     writing,
                     true )
        {
        }

        public AesEncryptionStream( Stream innerStream,
                                    IAesAlgorithmManager aesAlgorithmManager,
                                    string password,
                                    int strength,
                                    bool writing )
            : this( innerStream,
                    aesAlgorithmManager,
                    null,
                       password,
                       strength,
                       writing,
                       true )
        {
        }

        public AesEncryptionStream( Stream innerStream,
                                    Rfc2898DeriveBytesManager rfc2898DeriveBytesManager,
                                    string password,
                                    int strength,
                                    bool writing )
           : this( innerStream,
                   null,
                   rfc2898DeriveBytesManager,
                      password,
                      strength,
                      writing,
                      true )
        {
        }

        public AesEncryptionStream( Stream innerStream,
                                    IAesAlgorithmManager aesAlgorithmManager,
                                    Rfc2898DeriveBytesManager rfc2898DeriveBytesManager,
                                    string password,
                                    int strength,
                                    bool writing )
            : this( innerStream,
                    aesAlgorithmManager,
                    rfc2898DeriveBytesManager,
                       password,
                       strength,
                       writing,
                       true )
        {
        }

        public AesEncryptionStream(
           Stream innerStream,
           string password,
           int strength,
           bool writing,
           bool computeAuthenticationCode
           ) : this( innerStream,
                     null,
                     null,
                     password,
                     strength,
                     writing,
                     computeAuthenticationCode )
        {
        }

        public AesEncryptionStream(
           Stream innerStream,
           Rfc2898DeriveBytesManager rfc2898DeriveBytesManager,
           string password,
           int strength,
           bool writing,
           bool computeAuthenticationCode
           ) : this( innerStream,
                     null,
                     rfc2898DeriveBytesManager,
                     password,
                     strength,
                     writing,
                     computeAuthenticationCode )
        {
        }

        /// <summary>
        /// In read mode this constructor consumes the salt and the two verifier bytes, so
        /// innerStream must be positioned at the start of the encrypted entry data, and on return
        /// it sits at the first encrypted data byte.
        /// </summary>
        public AesEncryptionStream(
           Stream innerStream,
           IAesAlgorithmManager aesAlgorithmManager,
           Rfc2898DeriveBytesManager rfc2898DeriveBytesManager,
           string password,
           int strength,
           bool writing,
           bool computeAuthenticationCode
           )
        {
            if( innerStream == null )
                throw new ArgumentException( "innerStream" );

            if( writing && !innerStream.CanWrite )
                throw new ArgumentException(
                   "The inner stream must be writable.",
                   "innerStream" );

            if( !writing && !innerStream.CanRead )
                throw new ArgumentException(
                   "The inner stream must be readable.",
                   "innerStream" );

            if( password == null )
                throw new ArgumentNullException( "password" );

            if( password.Length == 0 )
                throw new ArgumentException(
                   "The password cannot be empty.",
                   "password" );

            // Only the three AES key sizes are accepted; any other value throws before the inner
            // stream is touched.
            switch( strength )
            {
                case 128:
                case 192:
                case 256:
                    break;

                default:
                    throw new ArgumentException(
                       "The strength must be 128, 192 or 256.",
                       "strength" );
            }

            m_innerStream = innerStream;

            // The salt is half the key length: 128 gives an 8-byte salt and 16-byte keys, 192
            // gives 12 and 24, and 256 gives 16 and 32.
            int saltLength = ( strength / 16 );
            int keyLength = ( strength / 8 );

            byte[] salt;
            Rfc2898DeriveBytesRecord rfc2898DeriveBytesRecord = null;
            bool found = false;
            if( writing )
            {
                // A cache hit on password and salt length supplies the salt and all three keys, so
                // neither random salt generation nor key derivation runs below.
                if( rfc2898DeriveBytesManager != null )
                {
                    found = rfc2898DeriveBytesManager.FindRfc2898DeriveBytesData(
                       password,
                       saltLength,
                       out rfc2898DeriveBytesRecord );
                }
                else
                {
                    // Without a manager, a fresh record is built from the password and salt
                    // length; its salt is filled by the random generator below.
                    rfc2898DeriveBytesRecord =
                       new Rfc2898DeriveBytesRecord(
                           password,
                           saltLength );
                }
            }

            if( writing )
            {
                // we don't need to check for found, since it will contain
                // the salt as well
                if( !found )
                {
                    // A cache miss gets a new random salt, so each entry encrypted without a cache
                    // hit uses different keys even with the same password.
                    RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
                    rng.GetBytes( rfc2898DeriveBytesRecord.Salt );
                }

                m_header = new MemoryStream();
                m_header.Write( rfc2898DeriveBytesRecord.Salt, 0, saltLength );
            }
            else
            {
                salt = new byte[ saltLength ];

                // Read may return fewer bytes than asked for, so the loop continues until the
                // whole salt is in; a return of zero means the data ended inside the header.
                int totalBytesRead = 0;
                while( totalBytesRead < saltLength )
                {
                    int bytesRead = innerStream.Read(
                       salt,
                       totalBytesRead,
                       ( saltLength - totalBytesRead ) );

                    if( bytesRead == 0 )
                        throw new IOException(
                        "Unexpected end of stream while reading encrypted stream." );

                    totalBytesRead += bytesRead;
                }

                // When reading, the lookup uses the salt actually stored in the entry, so keys
                // cached for another salt cannot be reused.
                if( rfc2898DeriveBytesManager != null )
                {
                    found = rfc2898DeriveBytesManager.ObtainRfc2898DeriveBytesData(
                        password,
                        salt,
                        out rfc2898DeriveBytesRecord );
                }
                else
                {
                    rfc2898DeriveBytesRecord =
                        new Rfc2898DeriveBytesRecord( password, salt );
                }
            }

            // All key material is drawn from one PBKDF2 output sequence in a fixed order
            // (encryption key, then authentication key, then verifier), so reordering these calls
            // changes every value and existing entries no longer decrypt; for 256-bit strength,
            // bytes 0-31, 32-63 and 64-65 are used.
            if( !found )
            {
                Rfc2898DeriveBytes deriveBytes =
                    new Rfc2898DeriveBytes(
                        password,
                        rfc2898DeriveBytesRecord.Salt );

                rfc2898DeriveBytesRecord.EncryptionKey =
                    deriveBytes.GetBytes( keyLength );
                rfc2898DeriveBytesRecord.AuthenticationKey =
                    deriveBytes.GetBytes( keyLength );
                rfc2898DeriveBytesRecord.VerifierKey =
                    deriveBytes.GetBytes( 2 );

                // Derived keys are cached only on the writing side and only after a miss; a
                // reading manager returns its result from ObtainRfc2898DeriveBytesData above.
                if( writing && rfc2898DeriveBytesManager != null )
                    rfc2898DeriveBytesManager.CacheRfc2898DeriveBytesData(
                        rfc2898DeriveBytesRecord );
            }

            byte[] encryptionKey = rfc2898DeriveBytesRecord.EncryptionKey;
            byte[] authenticationKey = rfc2898DeriveBytesRecord.AuthenticationKey;
            byte[] verifierKey = rfc2898DeriveBytesRecord.VerifierKey;

            if( writing )
            {
                // The verifier follows the salt, so the header is saltLength + 2 bytes, for
                // example 18 bytes at 256-bit strength.
                m_header.Write( verifierKey, 0, verifierKey.Length );

                // The header will be written later, at the first call
                // to Write(), after the SfxStream has been (possibly)
                // written in the underlying zip stream.
            }
            else
            {
                byte[] expectedVerifierKey = new byte[ 2 ];

                int verifierByteCount =
                    innerStream.Read( expectedVerifierKey, 0, 2 );

                // All streams MAY return fewer bytes than requested.
                if( verifierByteCount == 1 )
                    verifierByteCount =
                        innerStream.Read( expectedVerifierKey, 1, 1 );

                // The count is overwritten by the retry, so a second read that returns nothing
                // also throws here.
                if( verifierByteCount == 0 )
                    throw new IOException(
                    "Unexpected end of stream while reading encrypted stream." );

                // A mismatch means the password is wrong; a match is not proof, because a two-byte
                // verifier lets a wrong password pass about once in 65536 tries, so the HMAC check
                // in Dispose is the later safeguard.
                if( ( verifierKey[ 0 ] != expectedVerifierKey[ 0 ] ) ||
                    ( verifierKey[ 1 ] != expectedVerifierKey[ 1 ] ) )
                    throw new InvalidDecryptionPasswordException(
                       "The provided password does not match the verifier key." );
            }

            SymmetricAlgorithm aesAlgorithm = null;
            // Without a manager, RijndaelCtrMode is given a null algorithm.
            if ( aesAlgorithmManager != null )
                aesAlgorithm = aesAlgorithmManager.CreateAesAlgorithm();

            m_rijndael = new RijndaelCtrMode( aesAlgorithm, encryptionKey, 16 );

            if( !writing )
            {
                m_footerStream = new HeaderFooterStream( m_innerStream );
                // The footer reservation is set only when authenticating; Dispose later asks
                // GetFooter for that many bytes and compares them with the computed HMAC.
                if( computeAuthenticationCode )
                    m_footerStream.ReservedFooter = AuthenticationCodeLength;
            }

            // m_hmacSha1 exists only when authentication is on, so every use of it below is
            // guarded by m_computeAuthenticationCode.
            if( computeAuthenticationCode )
                m_hmacSha1 = new HMACSHA1( authenticationKey );

            m_computeAuthenticationCode = computeAuthenticationCode;
            m_authenticationKey = authenticationKey;
        }

        public Stream InnerStream
        {
            get
            {
                return m_innerStream;
            }
        }

        public byte[] AuthenticationKey
        {
            get
            {
                return m_authenticationKey;
            }
        }

        /// <summary>
        /// From the finalizer, Dispose(false) writes no pending header or HMAC and doesn't close
        /// the inner stream; it only drops references.
        /// </summary>
        ~AesEncryptionStream()
        {
            Dispose( false );
        }

        public override bool CanRead
        {
            get
            {
                return ( m_footerStream != null );
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return ( m_footerStream == null );
            }
        }

        public override void Flush()
        {
            // Flush doesn't emit the pending header; only a non-empty Write or Dispose does.
            if( m_footerStream == null )
                m_innerStream.Flush();
            else
                m_footerStream.Flush();
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException(
                   "Cannot return the length of an AesEncryptionStream." );
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException(
                   "Cannot return the position of an AesEncryptionStream." );
            }
            set
            {
                throw new NotSupportedException(
                   "Cannot seek in an AesEncryptionStream." );
            }
        }

        public override int Read( byte[] buffer, int offset, int count )
        {
            int bytesRead;

            // With authentication, bytes come through m_footerStream; without it, Read goes
            // straight to the inner stream.
            if( m_computeAuthenticationCode )
            {
                if( m_footerStream == null )
                    throw new NotSupportedException(
                       "Cannot read from this stream. It is open for writing." );
                bytesRead = m_footerStream.Read(
                   buffer,
                   offset,
                   count );
            }
            else
                bytesRead = m_innerStream.Read(
                    buffer,
                    offset,
                    count );

            if( bytesRead > 0 )
            {
                // The HMAC is fed before the transform, so it covers the bytes as stored, matching
                // Write, which feeds it after encrypting.
                if( m_computeAuthenticationCode )
                    m_hmacSha1.TransformBlock( buffer, offset, bytesRead, buffer, offset );

                // this also transforms the buffer in place
                m_rijndael.Encrypt( buffer, offset, bytesRead );
            }
            return bytesRead;
        }

        public override long Seek( long offset, SeekOrigin origin )
        {
            throw new NotSupportedException(
               "Cannot seek in an AesEncryptionStream." );
        }

        public override void SetLength( long value )
        {
            throw new NotSupportedException(
               "Cannot set the length of an AesEncryptionStream." );
        }

        /// <summary>
        /// The caller's buffer is overwritten in place with ciphertext, so a caller that still
        /// needs the plain data must copy it first.
        /// </summary>
        public override void Write( byte[] buffer, int offset, int count )
        {
            if( m_computeAuthenticationCode && m_footerStream != null )
                throw new NotSupportedException( "Cannot write in this stream. It is open for reading." );

            if( buffer == null )
                throw new ArgumentNullException( "buffer" );

            if( offset < 0 )
                ThrowException.ThrowArgumentOutOfRangeException(
                   "offset",
                   offset,
                   "The offset cannot be less than zero." );

            if( count < 0 )
                ThrowException.ThrowArgumentOutOfRangeException(
                   "count",
                   count,
                   "The count cannot be less than zero." );

            if( count > ( buffer.Length - offset ) )
                ThrowException.ThrowArgumentOutOfRangeException(
                   "count",
                   count,
                   "The count exceeds the buffer's remaining length after offset." );

            // A zero count emits no header and runs no transform or HMAC; only the empty write is
            // passed down.
            if( count > 0 )
            {
                if( m_header != null )
                {
                    // ToArray still works on a closed MemoryStream, so closing first does not lose
                    // the header; setting m_header to null afterwards keeps the header from being
                    // written twice.
                    m_header.Close();
                    byte[] headerBytes = m_header.ToArray();
                    m_innerStream.Write( headerBytes, 0, headerBytes.Length );

                    m_header = null;
                }
                // this also transforms the buffer in place
                m_rijndael.Encrypt(
                   buffer,
                   offset,
                   count );

                // HMAC over ciphertext: for example, 100 plain bytes become 100 encrypted bytes,
                // and those 100 are both hashed and written.
                if( m_computeAuthenticationCode )
                    m_hmacSha1.TransformBlock( buffer, offset, count, buffer, offset );
            }

            m_innerStream.Write( buffer, offset, count );
        }

        protected override void Dispose( bool disposing )
        {
            if( !m_disposed )
            {
                if( disposing )
                {
                    // An entry that never received data still gets its salt-and-verifier header
                    // here, so the reading side can parse it.
                    if( m_footerStream == null && m_header != null )
                    {
                        byte[] headerBytes = m_header.ToArray();
                        m_innerStream.Write( headerBytes, 0, headerBytes.Length );
                        m_header = null;
                    }

                    if( m_computeAuthenticationCode )
                    {
                        if( m_footerStream == null )
                        {
                            // In write mode m_header is null by now because of the block above;
                            // the HMAC is finalized over all ciphertext and its first 10 of 20
                            // bytes go after the data.
                            if( m_header == null )
                            {
                                m_hmacSha1.TransformFinalBlock( new byte[ 0 ], 0, 0 );
                                byte[] hash = m_hmacSha1.Hash;
                                if( hash.Length < AuthenticationCodeLength )
                                    throw new FileSystem.FileSystemInternalException( "Unexpected HMACSHA1 authentication value length." );
                                m_innerStream.Write( hash, 0, AuthenticationCodeLength );
                            }
                        }
                        else
                        {
                            // The expected array has ReservedFooter bytes, which is 10 here
                            // because the reservation is set only when authentication is on.
                            byte[] expected = new byte[ m_footerStream.ReservedFooter ];
                            m_footerStream.GetFooter( expected, 0 );

                            // The HMACSHA1 object must be in synch with the inner stream or else
                            // encryption decryption won't match.
                            m_hmacSha1.TransformFinalBlock( new byte[ 0 ], 0, 0 );
                            byte[] calculated = m_hmacSha1.Hash;
                            if( calculated.Length < expected.Length )
                                throw new FileSystem.FileSystemInternalException( "Unexpected HMACSHA1 authentication value length." );

                            // Only the first expected.Length bytes of the hash are compared; since
                            // this runs in Dispose, a mismatch is reported only when the stream is
                            // closed, after Read has already returned all the data.
                            for( int i = 0; i < expected.Length; i++ )
                            {
                                if( calculated[ i ] != expected[ i ] )
                                    throw new ZipIOException( "The calculated authentication value does not match the reported value." );
                            }
                        }

                        m_hmacSha1.Clear();
                    }

                    // Disposing this stream also closes the inner stream, so callers must not
                    // close or reuse that stream separately.
                    m_innerStream.Close();
                    m_rijndael.Dispose();
                }

                // These references are dropped on both the explicit and the finalizer paths;
                // m_disposed keeps a second Dispose from redoing the footer work.
                m_innerStream = null;
                m_rijndael = null;
                m_hmacSha1 = null;

                m_disposed = true;
            }
        }

        private void CheckIfDisposed()
        {
            if( m_disposed )
                throw new ObjectDisposedException(
                   "ChecksumStream",
                   "Cannot access a stream once it has been closed." );
        }
    }
}
