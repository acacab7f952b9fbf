/*
 * Keeps a pool of logged-in FtpClient sessions to one FTP server, plus a time-limited cache of
 * folder listings for the file-system layer. Constructors only validate and store the endpoint,
 * credentials and TLS options; no network traffic happens until CreateConnection connects,
 * authenticates, logs in and applies transfer and listing modes. Callers take a session with
 * AcquireConnection and hand it back with ReleaseConnection, which pools it again only if it is
 * still connected. Settings reach each client in two places: CreateConnection when the session is
 * created, and UpdateProperties on every acquire. GetItemInfo and FolderExists read the listing
 * cache and refresh expired entries through a pooled session.
 */
using System;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Xceed.FileSystem;
using Xceed.Ftp.Licensing;
using Xceed.Utils.Exceptions;

namespace Xceed.Ftp
{
  public sealed class FtpConnection : IDisposable
  {
    /// <summary>
    /// Lifetime given to every cached folder listing when it is created or refreshed; once it
    /// passes, the entry reports Expired and GetItemInfo lists the folder again.
    /// </summary>
    private static readonly TimeSpan DefaultItemInfoDuration = new TimeSpan( 0, 5, 0 ); // 5 minutes

    private string m_hostName;
    private IPEndPoint m_serverAddress;
    /// <summary>
    /// Stays 21 unless a constructor passes another port; UpdateProperties later overwrites it with
    /// the port of the address the client reached.
    /// </summary>
    private int m_port = 21;
    /// <summary>
    /// Null when a constructor without credentials was used, which makes CreateConnection call
    /// Login with no arguments.
    /// </summary>
    private string m_userName;
    private string m_password;
    private IPEndPoint m_localAddress;
    private FxpTransferPolicy m_fxpTransferPolicy;
    private TransferMode m_transferMode;
    private IPEndPoint m_localDataAddress;
    private bool m_preAllocateStorage = false;
    private bool m_passiveTransfer = true;
    private FtpListingParserList m_listingParsers = new FtpListingParserList();
    private TextWriter m_traceWriter;
    ListingMethod m_listingMethod;
    private ISynchronizeInvoke m_synchronizingObject;
    private bool m_sendTypeCommand = true;
    private char m_serverFolderSeparator = '/';
    private int m_timeout = 30;
    DataChannelProtection m_dataChannelProtection = Xceed.Ftp.DataChannelProtection.Private;
    private RepresentationType m_defaultRepresentationType = RepresentationType.Binary;
    private Encoding m_encoding = Encoding.UTF8;
    private int m_keepAliveInterval = 0;
    private bool m_sendTelnetInterruptSignal = false;
    private bool m_useRemoteAddress = false;
    private bool m_clearCommandChannel = false;
    private bool m_fxpPassiveTransfer = true;
    private AuthenticationMethod m_authenticationMethod;
    private VerificationFlags m_verificationFlags;
    private Certificate m_clientCertificate;
    private bool m_implicitSsl;
    private ProxyClient m_proxy;

    /// <summary>
    /// Holds idle, connected sessions only. Sessions handed out by AcquireConnection are not in
    /// this list, so its Count is zero while every session is checked out.
    /// </summary>
    private List<FtpClient> m_connections = new List<FtpClient>();
    /// <summary>
    /// Guards m_connections and the reads of m_disposed in ReleaseConnection and CheckIfDisposed.
    /// </summary>
    private object m_connectionsLock = new object();
    // holds VolatileFtpFolderInfo objects
    private Hashtable m_folderInfos = new Hashtable();

    #region Constructors
    /// <summary>
    /// Validates every argument before storing anything. Port 0 passes the range check and later
    /// makes CreateConnection connect by host name alone, or on port 990 for implicit SSL.
    /// </summary>
    public FtpConnection( string hostName, int port, string userName, string password )
    {
      Licenser.VerifyLicense(FeatureID.FileSystem);

      if(hostName == null)
      {
        throw new ArgumentNullException("hostName");
      }
      else if(hostName.Length == 0)
      {
        throw new ArgumentException("The hostName cannot be empty.", "hostName");
      }
      if(port < 0 || port > UInt16.MaxValue)
      {
        ThrowException.ThrowArgumentOutOfRangeException("port", port, "The port is out of range.");
      }
      if(userName == null)
      {
        throw new ArgumentNullException("userName");
      }
      if(password == null)
      {
        throw new ArgumentNullException("password");
      }

      m_hostName = hostName;
      m_port = port;
      m_userName = userName;
      m_password = password;

      this.InitParsers();
    }

    public FtpConnection( string hostName, string userName, string password )
      : this(hostName, 21, userName, password)
    {
    }

    /// <summary>
    /// Stores no user name or password, so m_userName stays null for every session this object
    /// creates.
    /// </summary>
    public FtpConnection( string hostName, int port )
    {
      Licenser.VerifyLicense(FeatureID.FileSystem);

      if(hostName == null)
      {
        throw new ArgumentNullException("hostName");
      }
      else if(hostName.Length == 0)
      {
        throw new ArgumentException("The hostName cannot be empty.", "hostName");
      }
      if(port < 0 || port > UInt16.MaxValue)
      {
        ThrowException.ThrowArgumentOutOfRangeException("port", port, "The port is out of range.");
      }

      m_hostName = hostName;
      m_port = port;

      this.InitParsers();
    }

    public FtpConnection( string hostName )
      : this(hostName, 21)
    {
    }

    /// <summary>
    /// m_port keeps its default of 21 here; the endpoint carries the real port, which
    /// UpdateProperties copies into m_port after the first acquire.
    /// </summary>
    public FtpConnection( IPEndPoint serverAddress, string userName, string password )
    {
      Licenser.VerifyLicense(FeatureID.FileSystem);

      if(serverAddress == null)
      {
        throw new ArgumentNullException("serverAddress");
      }
      if(userName == null)
      {
        throw new ArgumentNullException("userName");
      }
      if(password == null)
      {
        throw new ArgumentNullException("password");
      }

      m_serverAddress = serverAddress;
      m_userName = userName;
      m_password = password;

      this.InitParsers();
    }

    public FtpConnection( IPEndPoint serverAddress )
    {
      Licenser.VerifyLicense(FeatureID.FileSystem);

      if(serverAddress == null)
      {
        throw new ArgumentNullException("serverAddress");
      }

      m_serverAddress = serverAddress;

      this.InitParsers();
    }

    /// <summary>
    /// Runs the credential constructor first, so host, port and credentials are checked before the
    /// TLS options. The data channel protection value is validated only when the authentication
    /// method is not None, yet it is stored in both cases.
    /// </summary>
    public FtpConnection( string hostName, int port, string userName, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication )
      : this(hostName, port, userName, password)
    {
      if(Enum.IsDefined(typeof(AuthenticationMethod), authenticationMethod) == false)
      {
        throw new ArgumentException("Unknown authentication method.", "authenticationMethod");
      }
      if(authenticationMethod != AuthenticationMethod.None)
      {
        if(Enum.IsDefined(typeof(DataChannelProtection), dataChannelProtection) == false)
        {
          throw new ArgumentException("Unknown data channel protection.", "dataChannelProtection");
        }
      }

      m_authenticationMethod = authenticationMethod;
      m_verificationFlags = verificationFlags;
      m_clientCertificate = clientCertificate;
      m_dataChannelProtection = dataChannelProtection;
      m_implicitSsl = implicitAuthentication;
    }
    /// <summary>
    /// Applies the same TLS checks as the credential-taking overload, on top of the host-and-port
    /// constructor.
    /// </summary>
    public FtpConnection( string hostName, int port, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication )
      : this(hostName, port)
    {
      if(Enum.IsDefined(typeof(AuthenticationMethod), authenticationMethod) == false)
      {
        throw new ArgumentException("Unknown authentication method.", "authenticationMethod");
      }
      if(authenticationMethod != AuthenticationMethod.None)
      {
        if(Enum.IsDefined(typeof(DataChannelProtection), dataChannelProtection) == false)
        {
          throw new ArgumentException("Unknown data channel protection.", "dataChannelProtection");
        }
      }

      m_authenticationMethod = authenticationMethod;
      m_verificationFlags = verificationFlags;
      m_clientCertificate = clientCertificate;
      m_dataChannelProtection = dataChannelProtection;
      m_implicitSsl = implicitAuthentication;
    }
    #endregion

    #region Properties
    public string HostName
    {
      get
      {
        return m_hostName;
      }
    }

    public TransferMode TransferMode
    {
      get
      {
        return m_transferMode;
      }
      // ZLibCompressed needs the ModeZ license feature. The mode is sent only by CreateConnection,
      // so the change is refused once idle sessions exist; sessions that are checked out leave the
      // pool empty and do not block it.
      set
      {
        if(value == TransferMode.ZLibCompressed)
        {
          Licenser.VerifyLicense(FeatureID.ModeZ);
        }

        this.CheckIfDisposed();

        if(m_connections.Count > 0)
        {
          throw new NotSupportedException("Cannot set TransferMode once connections have been made to the FTP server.");
        }
        m_transferMode = value;
      }
    }

    public bool SendTelnetInterruptSignal
    {
      get
      {
        return m_sendTelnetInterruptSignal;
      }
      set
      {
        m_sendTelnetInterruptSignal = value;
      }
    }

    public int Port
    {
      get
      {
        return m_port;
      }
    }

    public ProxyClient Proxy
    {
      get
      {
        return m_proxy;
      }
      // The proxy is handed to clients only in CreateConnection, so it may be set once and only
      // while the pool is empty.
      set
      {
        if(value == null)
        {
          throw new ArgumentNullException("Proxy");
        }
        if(m_proxy != null)
        {
          throw new NotSupportedException("Cannot set a proxy more than once on an FtpConnection.");
        }
        if(m_connections.Count > 0)
        {
          throw new NotSupportedException("Cannot set a proxy once connections have been made to the FTP server.");
        }

        m_proxy = value;
      }
    }

    public string UserName
    {
      get
      {
        return m_userName;
      }
    }

    public string Password
    {
      get
      {
        return m_password;
      }
    }

    public IPEndPoint ServerAddress
    {
      get
      {
        return m_serverAddress;
      }
    }

    /// <summary>
    /// Given to clients only at creation, so a later change does not reach sessions already pooled.
    /// </summary>
    public ISynchronizeInvoke SynchronizingObject
    {
      get
      {
        return m_synchronizingObject;
      }
      set
      {
        m_synchronizingObject = value;
      }
    }

    /// <summary>
    /// Copied to the client on every acquire by UpdateProperties, so a change applies to pooled
    /// sessions too.
    /// </summary>
    public bool PassiveTransfer
    {
      get
      {
        return m_passiveTransfer;
      }
      set
      {
        this.CheckIfDisposed();

        m_passiveTransfer = value;
      }
    }
    /// <summary>
    /// These objects act as templates: each acquire gives the client new instances of the same
    /// types, so state set on these objects is not carried over.
    /// </summary>
    public FtpListingParserList ListingParsers
    {
      get
      {
        return m_listingParsers;
      }
    }
    /// <summary>
    /// Registers the four built-in listing parsers in this order. Because UpdateProperties
    /// recreates them by type, custom parsers added to ListingParsers need a parameterless
    /// constructor.
    /// </summary>
    private void InitParsers()
    {
      m_listingParsers.Add(new FtpDosListingParser());
      m_listingParsers.Add(new FtpUnixListingParser());
      m_listingParsers.Add(new FtpAS400ListingParser());
      m_listingParsers.Add(new FtpVmsListingParser());
    }
    public IPEndPoint LocalAddress
    {
      get
      {
        return m_localAddress;
      }
      // The local address is bound only when a client is created, so idle sessions are closed and
      // later acquires open new sessions from the new address.
      set
      {
        this.CheckIfDisposed();

        m_localAddress = value;
        this.ClearConnections();
      }
    }

    public IPEndPoint LocalDataAddress
    {
      get
      {
        return m_localDataAddress;
      }
      // No pool flush is needed here because UpdateProperties copies this value to the client on
      // every acquire.
      set
      {
        this.CheckIfDisposed();

        m_localDataAddress = value;
      }
    }

    public bool PreAllocateStorage
    {
      get
      {
        return m_preAllocateStorage;
      }
      set
      {
        this.CheckIfDisposed();

        m_preAllocateStorage = value;
      }
    }

    public bool SendTypeCommand
    {
      get
      {
        return m_sendTypeCommand;
      }
      set
      {
        this.CheckIfDisposed();

        m_sendTypeCommand = value;
      }
    }

    public char ServerFolderSeparator
    {
      get
      {
        return m_serverFolderSeparator;
      }
      set
      {
        this.CheckIfDisposed();

        // The accepted range is 32 (space) through 127 inclusive, or '\0'. For example a backslash
        // (92) passes, while a tab (9) or any char above 127 throws.
        if(value != '\0'
          && (value < ' ' || value > (char) 127))
        {
          throw new ArgumentException("Only standard ASCII chars are permitted, or zero to disable folder separator replacement.", "ServerFolderSeparator");
        }

        m_serverFolderSeparator = value;
      }
    }

    public int Timeout
    {
      get
      {
        return m_timeout;
      }
      // Zero is allowed; only negative values throw.
      set
      {
        this.CheckIfDisposed();

        if(value < 0)
        {
          ThrowException.ThrowArgumentOutOfRangeException("Timeout", value, "The timeout value cannot be less than zero.");
        }

        m_timeout = value;
      }
    }


    public TextWriter TraceWriter
    {
      get
      {
        return m_traceWriter;
      }
      // This value is also pushed to every idle session at once. Sessions checked out at that
      // moment are not reached, and UpdateProperties does not copy it.
      set
      {
        this.CheckIfDisposed();

        m_traceWriter = value;

        lock(m_connectionsLock)
        {
          foreach(FtpClient client in m_connections)
          {
            client.TraceWriter = value;
          }
        }
      }
    }

    public DataChannelProtection DataChannelProtection
    {
      get { return m_dataChannelProtection; }
    }

    public RepresentationType DefaultRepresentationType
    {
      get
      {
        return m_defaultRepresentationType;
      }
      // Rejects values outside the RepresentationType enum, such as an arbitrary integer cast to
      // it.
      set
      {
        this.CheckIfDisposed();

        if(Enum.IsDefined(typeof(RepresentationType), value) == false)
        {
          throw new ArgumentException("Unknown representation type.", "RepresentationType");
        }

        m_defaultRepresentationType = value;
      }
    }

    public int KeepAliveInterval
    {
      get
      {
        return m_keepAliveInterval;
      }
      // Zero is allowed; the value reaches clients on every acquire through UpdateProperties.
      set
      {
        this.CheckIfDisposed();

        if(value < 0)
        {
          ThrowException.ThrowArgumentOutOfRangeException("KeepAliveInterval", value, "The keep alive interval value cannot be less than zero.");
        }

        m_keepAliveInterval = value;
      }
    }

    public Encoding Encoding
    {
      get
      {
        return m_encoding;
      }
      // Null is refused because CreateConnection and UpdateProperties copy it straight into every
      // client.
      set
      {
        if(value == null)
        {
          throw new ArgumentNullException("Encoding");
        }

        m_encoding = value;
      }
    }

    /// <summary>
    /// Read only in CreateConnection, so it affects new sessions only.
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
    /// Read in CreateConnection after login, and only used when an authentication method other than
    /// None is set.
    /// </summary>
    public bool ClearCommandChannel
    {
      get
      {
        return m_clearCommandChannel;
      }
      set
      {
        m_clearCommandChannel = value;
      }
    }

    public FxpTransferPolicy FxpTransferPolicy
    {
      get
      {
        return m_fxpTransferPolicy;
      }
      set
      {
        m_fxpTransferPolicy = value;
      }
    }

    public bool FxpPassiveTransfer
    {
      get
      {
        return m_fxpPassiveTransfer;
      }
      set
      {
        m_fxpPassiveTransfer = value;
      }
    }

    public ListingMethod ListingMethod
    {
      get
      {
        return m_listingMethod;
      }
      // Applied only in CreateConnection, through ChangeListingMethod when it differs from the
      // client's own value, so it is refused once idle sessions exist.
      set
      {
        this.CheckIfDisposed();

        if(m_connections.Count > 0)
        {
          throw new NotSupportedException("Cannot set ListingMethod once connections have been made to the FTP server.");
        }
        m_listingMethod = value;
      }
    }

    #endregion

    #region Methods
    /// <summary>
    /// Opens a brand-new session through the parameterless AcquireConnection, which skips the pool,
    /// so connect, TLS and login errors surface here. On success the session is pooled for later
    /// use.
    /// </summary>
    public void TestConnection()
    {
      this.ReleaseConnection(this.AcquireConnection());
    }

    /// <summary>
    /// Disconnects idle sessions only; this object stays usable and opens new sessions on demand.
    /// </summary>
    public void CloseConnections()
    {
      this.ClearConnections();
    }
    #endregion

    #region Events
    public event ParsingListingLineEventHandler ParsingListingLine;
    public event CertificateReceivedEventHandler CertificateReceived;
    public event CertificateRequiredEventHandler CertificateRequired;

    [Obsolete( "This event is obsolete and has been replaced with the SynchronizingObject property. If the SynchronizingObject property has been set, this event will be ignored.", false )]
    public event EventHandler WaitingForAsyncOperation;
    #endregion

    #region Internal Methods

    /// <summary>
    /// Always creates a new session rather than taking a pooled one, and leaves the working folder
    /// unchanged.
    /// </summary>
    internal FtpClient AcquireConnection()
    {
      FtpClient client = this.CreateConnection();

      this.UpdateProperties(client);

      return client;
    }

    internal FtpClient AcquireConnection( string workingFolder )
    {
      return this.AcquireConnection(workingFolder, false);
    }

    /// <summary>
    /// Takes the most recently released idle session (last in, first out) or creates one, then
    /// moves it to workingFolder. Any exception from ChangeCurrentFolder, not only a missing
    /// folder, returns the session to the pool; the call then yields null when ignoreNonExisting is
    /// true and rethrows otherwise.
    /// </summary>
    internal FtpClient AcquireConnection( string workingFolder, bool ignoreNonExisting )
    {
      this.CheckIfDisposed();

      FtpClient client = null;

      // retrieve a free connection
      lock(m_connectionsLock)
      {
        // Popping under the lock keeps two threads from receiving the same session.
        if(m_connections.Count > 0)
        {
          client = m_connections[m_connections.Count - 1];
          m_connections.RemoveAt(m_connections.Count - 1);
        }
      }

      // create a new connection if needed
      if(client == null)
      {
        // Creation runs outside the lock, so a slow connect or login does not block other acquires
        // or releases.
        client = this.CreateConnection();
      }

      // change working folder
      try
      {
        client.ChangeCurrentFolder(workingFolder);
      }
      catch
      {
        this.ReleaseConnection(client);

        if(ignoreNonExisting)
        {
          return null;
        }
        else
        {
          throw;
        }
      }

      // Settings are copied only after the folder change succeeds.
      this.UpdateProperties(client);

      return client;
    }

    /// <summary>
    /// A disconnected session is simply forgotten rather than pooled, and after Dispose connected
    /// sessions are not pooled either.
    /// </summary>
    internal void ReleaseConnection( FtpClient client )
    {
      if(client.Connected)
      {
        lock(m_connectionsLock)
        {
          if(m_disposed == false)
          {
            m_connections.Add(client);
          }
        }
      }
    }

    /// <summary>
    /// Returns FtpItemInfo.Empty for a null folder or an empty name, null when the folder cannot be
    /// entered, and otherwise the cached listing's answer for name. For example, a second call for
    /// the same folder within five minutes is answered from m_folderInfos without server traffic.
    /// </summary>
    internal FtpItemInfo GetItemInfo( string workingFolder, string name )
    {
      if(name == null)
      {
        throw new ArgumentNullException("name");
      }
      if(workingFolder == null || name.Length == 0)
      {
        return FtpItemInfo.Empty;
      }

      // retrieve folder info
      VolatileFtpFolderInfo folderInfo = null;

      // probe cache
      if(m_folderInfos.Contains(workingFolder))
      {
        folderInfo = m_folderInfos[workingFolder] as VolatileFtpFolderInfo;
      }

      // update folder info if needed
      if(folderInfo == null || folderInfo.Expired)
      {
        // ignoreNonExisting is true, so a folder that cannot be entered makes this method return
        // null instead of throwing.
        FtpClient client = this.AcquireConnection(workingFolder, true);
        if(client == null)
        {
          return null;
        }

        FtpItemInfoList list = null;

        try
        {
          list = client.GetFolderContents();
        }
        catch ( Exception ex )
        {
          // The failure is wrapped with the folder as an FtpFolder; the finally block still
          // releases the session, which is pooled again only if still connected.
          throw new Xceed.FileSystem.FileSystemIOException("An error occured while retrieving a folder's listing information.", new FtpFolder(this, workingFolder), ex);
        }
        finally
        {
          this.ReleaseConnection(client);
        }

        // An expired entry is refreshed in place, so the same object stays in the hashtable.
        if(folderInfo == null)
        {
          folderInfo = new VolatileFtpFolderInfo(list, DefaultItemInfoDuration);
          m_folderInfos.Add(workingFolder, folderInfo);
        }
        else
        {
          folderInfo.Update(list, DefaultItemInfoDuration);
        }
      }

      // retrieve the info
      return folderInfo.GetItemInfo(name);
    }

    /// <summary>
    /// An unexpired cache entry counts as proof of existence with no server contact. Otherwise a
    /// session tries to enter the folder, and any failure there counts as not existing; the check
    /// adds nothing to the cache.
    /// </summary>
    internal bool FolderExists( string workingFolder )
    {
      if(workingFolder == null)
      {
        throw new ArgumentNullException("workingFolder");
      }

      // probe cache
      if(m_folderInfos.Contains(workingFolder))
      {
        VolatileFtpFolderInfo info = m_folderInfos[workingFolder] as VolatileFtpFolderInfo;
        if(info.Expired == false)
        {
          return true;
        }
      }

      // probe server
      FtpClient client = this.AcquireConnection(workingFolder, true);
      if(client == null)
      {
        return false;
      }
      this.ReleaseConnection(client);

      return true;
    }

    /// <summary>
    /// Stores a listing that a caller has just fetched, either refreshing the existing entry or
    /// adding a new one, in both cases with the five-minute lifetime.
    /// </summary>
    internal void UpdateFolderInfo( string workingFolder, FtpItemInfoList items )
    {
      if(m_folderInfos.Contains(workingFolder))
      {
        VolatileFtpFolderInfo info = m_folderInfos[workingFolder] as VolatileFtpFolderInfo;
        info.Update(items, DefaultItemInfoDuration);
        return;
      }

      VolatileFtpFolderInfo newFolderInfo = new VolatileFtpFolderInfo(items, DefaultItemInfoDuration);
      m_folderInfos.Add(workingFolder, newFolderInfo);
    }

    /// <summary>
    /// Marks the entry for workingFolder and every entry below it as discarded; the entries stay in
    /// the hashtable. Descendants are found by prefix: with a backslash as
    /// Path.DirectorySeparatorChar and workingFolder "a", keys starting with "a\" match while "ab"
    /// does not. A workingFolder equal to the separator alone is used as the prefix unchanged.
    /// </summary>
    internal void DiscardFolderInfo( string workingFolder )
    {
      if(workingFolder == null)
        throw new ArgumentNullException("workingFolder");

      // create a temp array of folders to discard. Cannot discard them while modifying the collection
      ArrayList tempList = new ArrayList();
      ICollection folderNames = m_folderInfos.Keys;
      string folderName = workingFolder;
      if( folderName.Equals( Path.DirectorySeparatorChar.ToString() ) == false )
        folderName += Path.DirectorySeparatorChar;

      foreach(string key in folderNames)
      {
        if( key.StartsWith( folderName ) )
          tempList.Add( m_folderInfos[ key ] );
      }

      // The folder itself is added separately because its key lacks the trailing separator and so
      // fails the prefix test.
      if(m_folderInfos.Contains(workingFolder))
        tempList.Add( m_folderInfos[ workingFolder ] );

      for( int i = 0;  i < tempList.Count;  ++i )
      {
        VolatileFtpFolderInfo info = tempList[ i ] as VolatileFtpFolderInfo;
        if( info != null )
          info.Discard();
      }
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Runs on every acquire, so settings changed after sessions exist still reach pooled ones.
    /// Each client gets fresh parser instances of the same types as ListingParsers, so parsers are
    /// never shared between sessions. An exception thrown by a parser constructor is rethrown
    /// unwrapped, a missing parameterless constructor becomes NotSupportedException, and anything
    /// else becomes FtpInternalException.
    /// </summary>
    private void UpdateProperties( FtpClient client )
    {
      client.ListingParsers.Clear();
      foreach(FtpListingParser parser in this.ListingParsers)
      {
        try
        {
          FtpListingParser theParser = (FtpListingParser) Activator.CreateInstance(parser.GetType());

          client.ListingParsers.Add(theParser);
        }
        catch(System.Reflection.TargetInvocationException ex)
        {
          throw ex.InnerException;
        }
        catch(MissingMethodException)
        {
          throw new NotSupportedException("An FtpListingParser-derived classes must implement a parameterless constructor in order to be used with an FtpConnection.");
        }
        catch(Exception ex)
        {
          throw new FtpInternalException("An unexpected error occurred while creating a copy of an FtpListingParser.", ex);
        }
      }

      client.Encoding = this.Encoding;
      client.LocalDataAddress = this.LocalDataAddress;
      client.PassiveTransfer = this.PassiveTransfer;
      client.PreAllocateStorage = this.PreAllocateStorage;
      client.SendTypeCommand = this.SendTypeCommand;
      client.ServerFolderSeparator = this.ServerFolderSeparator;
      client.Timeout = this.Timeout;
      client.KeepAliveInterval = this.KeepAliveInterval;
      client.FxpPassiveTransfer = this.FxpPassiveTransfer;
      client.SendTelnetInterruptSignal = this.SendTelnetInterruptSignal;

      // get real address
      if(String.IsNullOrEmpty(m_hostName))
        m_hostName = client.HostName;

      // After the first acquire m_serverAddress holds the address the client reached, so later
      // CreateConnection calls connect to that endpoint instead of using m_hostName again.
      // Implicit SSL is the exception and always connects by host name.
      m_serverAddress = client.ServerAddress;
      if(m_serverAddress != null)
        m_port = m_serverAddress.Port;
    }

    /// <summary>
    /// Builds one session in a fixed order: event hookup and creation-only settings, connect,
    /// explicit TLS, login, transfer mode, listing method, then clearing the command channel. The
    /// session is not added to the pool here; that happens only when a caller releases it.
    /// </summary>
    private FtpClient CreateConnection()
    {
      this.CheckIfDisposed();

      FtpClient client = new FtpClient();
      client.Disconnected += new EventHandler(FtpClient_Disconnected);
      client.ParsingListingLine += new ParsingListingLineEventHandler(FtpClient_ParsingListingLine);
      client.CertificateRequired += new CertificateRequiredEventHandler(FtpClient_CertificateRequired);
      client.CertificateReceived += new CertificateReceivedEventHandler(FtpClient_CertificateReceived);

      client.TraceWriter = this.TraceWriter;
      client.Encoding = this.Encoding;
      client.LocalAddress = this.LocalAddress;
      client.Proxy = this.Proxy;
      client.ServerFolderSeparator = this.ServerFolderSeparator;
      client.Timeout = this.Timeout;
      client.SynchronizingObject = m_synchronizingObject;
      client.UseRemoteAddress = this.UseRemoteAddress;

      try
      {
        // The host name is used when no endpoint is known yet, or for implicit SSL, where TLS
        // starts at connect time. For example, implicit SSL with m_port 0 connects to port 990,
        // while a plain connection with m_port 0 calls Connect with the host name alone.
        if(m_serverAddress == null || (m_authenticationMethod != AuthenticationMethod.None && m_implicitSsl))
        {
          if(m_authenticationMethod != AuthenticationMethod.None && m_implicitSsl)
          {
            client.Connect(m_hostName, m_port == 0 ? 990 : m_port, m_authenticationMethod, m_verificationFlags, m_clientCertificate);
          }
          else
          {
            if(m_port == 0)
            {
              client.Connect(m_hostName);
            }
            else
            {
              client.Connect(m_hostName, m_port);
            }
          }
        }
        else
        {
          client.Connect(m_serverAddress);
        }
      }
      catch
      {
        // dispose of the connection
        client.TraceWriter = null;
        client.CertificateReceived -= new CertificateReceivedEventHandler(FtpClient_CertificateReceived);
        client.CertificateRequired -= new CertificateRequiredEventHandler(FtpClient_CertificateRequired);
        client.ParsingListingLine -= new ParsingListingLineEventHandler(FtpClient_ParsingListingLine);
        client.Disconnected -= new EventHandler(FtpClient_Disconnected);

        throw;
      }

      // try to authenticate
      try
      {
        // Explicit TLS is negotiated before login, so the credentials go over the protected
        // channel; with implicit SSL the channel is already protected from Connect.
        if(m_authenticationMethod != AuthenticationMethod.None && m_implicitSsl == false)
        {
          client.Authenticate(m_authenticationMethod, m_verificationFlags, m_clientCertificate, m_dataChannelProtection);
        }

        if(m_userName == null)
        {
          client.Login();
        }
        else
        {
          client.Login(m_userName, m_password);
        }

        // Stream is the FTP default, so the mode command is sent only for other modes.
        if(m_transferMode != TransferMode.Stream)
        {
          client.ChangeTransferMode(m_transferMode);
        }

        if(m_listingMethod != client.ListingMethod)
        {
          client.ChangeListingMethod(m_listingMethod);
        }

        // Only attempted after login and only when a TLS method is in use, since a plain channel
        // has nothing to clear.
        if(m_authenticationMethod != AuthenticationMethod.None && this.ClearCommandChannel)
        {
          client.ClearCommandChannel();
        }

        return client;
      }
      catch
      {
        // dispose of the failing connection
        try
        {
          // Disconnect errors are swallowed so that the original failure is the one rethrown.
          client.Disconnect();
        }
        catch { }

        throw;
      }
    }

    /// <summary>
    /// Snapshots and empties the pool under the lock, then disconnects outside it, so slow network
    /// calls do not hold the lock. Checked-out sessions are not touched and are pooled normally
    /// when released.
    /// </summary>
    private void ClearConnections()
    {
      List<FtpClient> clients = new List<FtpClient>();

      // grab all the unused connections
      lock(m_connectionsLock)
      {
        clients.AddRange(m_connections);
        m_connections.Clear();
      }

      // close the unused connections
      foreach(FtpClient client in clients)
      {
        if(client.Connected)
        {
          try
          {
            client.Disconnect();
          }
          catch { }
        }
      }
    }
    #endregion

    #region FtpClient Events
    /// <summary>
    /// Re-raises client events with this object as the sender but the same event-args instance, so
    /// changes a handler makes to e are made on the object the client passed.
    /// </summary>
    private void FtpClient_ParsingListingLine( object sender, ParsingListingLineEventArgs e )
    {
      if(this.ParsingListingLine != null)
      {
        this.ParsingListingLine(this, e);
      }
    }

    /// <summary>
    /// Removes the dead session from the pool and unhooks every handler attached in
    /// CreateConnection, so the client no longer reaches this object.
    /// </summary>
    private void FtpClient_Disconnected( object sender, EventArgs e )
    {
      FtpClient client = sender as FtpClient;
      if(client != null)
      {
        lock(m_connectionsLock)
        {
          m_connections.Remove(client);
        }

        client.TraceWriter = null;
        client.CertificateReceived -= new CertificateReceivedEventHandler(FtpClient_CertificateReceived);
        client.CertificateRequired -= new CertificateRequiredEventHandler(FtpClient_CertificateRequired);
        client.ParsingListingLine -= new ParsingListingLineEventHandler(FtpClient_ParsingListingLine);
        client.Disconnected -= new EventHandler(FtpClient_Disconnected);
      }
    }

    /// <summary>
    /// Forwarded like ParsingListingLine, so one handler here receives certificate requests from
    /// every session this object creates.
    /// </summary>
    private void FtpClient_CertificateRequired( object sender, CertificateRequiredEventArgs e )
    {
      if(this.CertificateRequired != null)
      {
        this.CertificateRequired(this, e);
      }
    }

    /// <summary>
    /// Same forwarding for certificates received from the server, with this object as the sender.
    /// </summary>
    private void FtpClient_CertificateReceived( object sender, CertificateReceivedEventArgs e )
    {
      if(this.CertificateReceived != null)
      {
        this.CertificateReceived(this, e);
      }
    }
    #endregion

    #region Private Events

    private void OnWaitingForAsyncOperation()
    {
      if(this.WaitingForAsyncOperation != null)
      {
        this.WaitingForAsyncOperation(this, EventArgs.Empty);
      }
    }
    #endregion

    #region IDisposable Members
    /// <summary>
    /// Read under m_connectionsLock by CheckIfDisposed and ReleaseConnection.
    /// </summary>
    private bool m_disposed = false;
    /// <summary>
    /// On the finalizer path (disposing false) only fields are cleared, because other managed
    /// objects may already be finalized. The explicit path also disconnects idle sessions and
    /// ignores their failures. Setting m_disposed makes later acquires throw and makes
    /// ReleaseConnection stop pooling.
    /// </summary>
    private void Dispose( bool disposing )
    {
      if(!m_disposed)
      {
        if(disposing)
        {
          // clear out and dispose unused connections
          List<FtpClient> clients = new List<FtpClient>();
          lock(m_connectionsLock)
          {
            clients.AddRange(m_connections);
            m_connections.Clear();
          }

          foreach(FtpClient client in clients)
          {
            try
            {
              if(client.Connected)
              {
                client.Disconnect();
              }
            }
            catch { }
          }
        }

        m_localAddress = null;
        m_localDataAddress = null;
        m_traceWriter = null;

        m_disposed = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~FtpConnection()
    {
      Dispose(false);
    }

    /// <summary>
    /// Called at the start of AcquireConnection, CreateConnection and many setters, so using a
    /// disposed object fails with ObjectDisposedException instead of opening new sessions.
    /// </summary>
    private void CheckIfDisposed()
    {
      lock(m_connectionsLock)
      {
        if(m_disposed)
        {
          throw new ObjectDisposedException("FtpConnection");
        }
      }
    }
    #endregion
  }
}
