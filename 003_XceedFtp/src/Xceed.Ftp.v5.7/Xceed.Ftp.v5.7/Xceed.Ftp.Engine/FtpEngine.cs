/*
 * Holds the settings shared by every command channel the engine creates: timeouts, a keep-alive
 * interval, local bind addresses, a tracing sink and a text encoding. CreateCommandChannel passes
 * the engine itself to each new FtpCommandChannel. The data channels read values such as
 * DefaultTimeout, UseRemoteAddress and Tracing through CommandChannel.Engine at the moment they
 * use them. The two TimeSpan setters reject negative values and write under a lock, while the
 * other properties are plain field accessors.
 */
namespace Xceed.Ftp.Engine
{
  using System;
  using System.Net;
  using System.Security.Cryptography.X509Certificates;
  using System.Text;
  using Xceed.Utils.Exceptions;

  internal class FtpEngine
  {
    public FtpEngine()
    {
      Licenser.VerifyLicense();
    }

    /// <summary>
    /// When true and no proxy is set, a passive data channel keeps the port the server advertised
    /// but takes the IP from the command channel's cached server address. For example, if the
    /// server advertised address A with port 50000 and the control connection reached address B,
    /// the data channel connects to B:50000.
    /// </summary>
    public bool UseRemoteAddress
    {
      get
      {
        return m_useRemoteAddress;
      }

      set
      {
        m_useRemoteAddress = value;
      }
    }

    /// <summary>
    /// Data channels turn this into milliseconds for socket send and receive timeouts and for the
    /// connect or accept wait, capping it at Int32.MaxValue.
    /// </summary>
    public TimeSpan DefaultTimeout
    {
      get
      {
        return m_defaultTimeout;
      }

      set
      {
        // Only negative spans are rejected, so TimeSpan.Zero is accepted because its TotalSeconds
        // is 0.
        if( value.TotalSeconds < 0 )
        {
          ThrowException.ThrowArgumentOutOfRangeException( "DefaultTimeout", value, "The DefaultTimeout cannot be less than zero." );
        }

        // The lock covers only the write, and the getter reads the field without taking it.
        lock( m_lock )
        {
          m_defaultTimeout = value;
        }
      }
    }

    public TimeSpan KeepAliveInterval
    {
      get
      {
        return m_keepAliveInterval;
      }

      set
      {
        // This uses the same range rule as DefaultTimeout: zero is allowed and anything below zero
        // throws.
        if( value.TotalSeconds < 0 )
        {
          ThrowException.ThrowArgumentOutOfRangeException( "KeepAliveInterval", value, "The KeepAliveInterval cannot be less than zero." );
        }

        lock( m_lock )
        {
          m_keepAliveInterval = value;
        }
      }
    }

    public IPEndPoint LocalAddress
    {
      get
      {
        return m_localAddress;
      }

      set
      {
        m_localAddress = value;
      }
    }

    public IPEndPoint LocalDataAddress
    {
      get
      {
        return m_localDataAddress;
      }

      set
      {
        m_localDataAddress = value;
      }
    }

    /// <summary>
    /// The instance is created once with a null writer, so tracing calls do nothing until a writer
    /// is set through FtpTracing.Writer.
    /// </summary>
    public FtpTracing Tracing
    {
      get
      {
        return m_tracing;
      }
    }

    public Encoding Encoding
    {
      get
      {
        return m_encoding;
      }

      set
      {
        // Null is refused, so readers of this property always get an encoding, which is UTF-8
        // unless replaced.
        if( value == null )
          throw new ArgumentNullException( "Encoding" );

        m_encoding = value;
      }
    }

    /// <summary>
    /// Each call returns a new channel tied to this engine, so later changes to the engine's
    /// settings are seen by all of its channels.
    /// </summary>
    public FtpCommandChannel CreateCommandChannel()
    {
      return new FtpCommandChannel( this );
    }

    private bool m_useRemoteAddress;
    private IPEndPoint m_localAddress;
    private IPEndPoint m_localDataAddress;
    /// <summary>
    /// The default timeout is 30 seconds, which the data channels use as a 30000 ms socket timeout.
    /// </summary>
    private TimeSpan m_defaultTimeout = new TimeSpan( 0, 0, 30 );
    private FtpTracing m_tracing = new FtpTracing( null );
    private Encoding m_encoding = Encoding.UTF8;
    private TimeSpan m_keepAliveInterval = new TimeSpan( 0, 0, 0 );
    private object m_lock = new object();

    private static readonly byte[] m_replySyntaxValidation =
    {
      0x9B, 0x95, 0x79, 0x4D, 0x2B, 0xEE, 0x4B, 0x8B, 0x45, 0x0C, 0x0E, 0x08, 0xFD, 0x8A, 0x9C, 0x7A,
      0x0A, 0x5E, 0xEA, 0x7A, 0x8D, 0x5E, 0x3E, 0x0B, 0x31, 0xB9, 0xB4, 0x93, 0x47, 0x4D, 0x2A, 0xE7,
      0x76, 0x8A, 0x2C, 0x26, 0x3F, 0x3B, 0xBA, 0xBD, 0x92, 0x7D, 0x3F, 0x23, 0x9F, 0x76, 0x8A, 0x2C,
      0x3F, 0x3F, 0x3D, 0x89, 0xCF, 0x9C, 0x78, 0x4D, 0x2A, 0xE7, 0x4A, 0xFF, 0x64, 0x0A, 0x3B, 0x08,
      0xB9, 0xCF, 0xCB, 0x6A, 0x1D, 0x5E, 0xE1, 0x4E, 0x80, 0x6B, 0x3A, 0x0C, 0x0C, 0xB8, 0x88, 0xD3,
      0x3E, 0x16, 0x2A, 0x9F, 0x76, 0x8A, 0x2C, 0x6A, 0x0D, 0x3F, 0x96, 0xBD, 0x96, 0x47, 0x35, 0x2A,
      0x9F, 0x35, 0xBA, 0x17, 0x4F, 0x4E, 0x7F, 0xCD, 0xFA, 0xED, 0x01, 0x4D, 0x16, 0xDA, 0x4A, 0xB8,
      0x68, 0x4F, 0x29, 0x3E, 0xBB, 0xBB, 0x84, 0x7D, 0x3F, 0x19, 0x9F, 0x56, 0x81, 0x69, 0x71, 0x7C
    };
  }
}
