/*
 * Exposes a blocking FTP client built on a command channel that the engine creates. Each public
 * operation validates its arguments, claims the client with SetState, builds one command or
 * command sequence, runs it through DoExecuteCommand, and returns to Connected with ResetState in
 * a finally block. One lock guards the state flags and the current channel, so only one busy
 * operation runs at a time. Streaming downloads and uploads keep the client busy until the
 * returned stream is closed. Static FxpCopy coordinates two clients for a server-to-server copy,
 * and channel and sequence events are re-raised through Fire methods.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Net;
using Xceed.SecureClient;
using Xceed.SecureClient.Authenticator;
using Xceed.Ftp.Engine;
using Xceed.Utils.Streams;
using Xceed.Utils.Exceptions;
using Xceed.FileSystem;
using Xceed.Compression.Internal;
using System.Security.Authentication;

namespace Xceed.Ftp {
    /// <summary>
    /// Implements IProvideFtpCommands so that command sequences built here can ask the client for
    /// its TYPE command, its data-channel command and its listing method; see the explicit
    /// implementations near the end.
    /// </summary>
    public class FtpClient : IProvideFtpCommands {
        /// <summary>
        /// Backed by a static field, so a change affects every FtpClient instance in the process at
        /// once; the default is 8192 and no range check is made on assignment.
        /// </summary>
        public static int DataTransferBufferSize {
            get {
                return m_dataTransferBufferSize;
            }
            set {
                m_dataTransferBufferSize = value;
            }
        }

        //FtpClient public properties
        public int KeepAliveInterval {
            get {
                // Stored on the engine as a TimeSpan and read back as whole seconds; an interval
                // of zero makes KeepAlive skip sending anything during stream transfers.
                return ( int ) m_engine.KeepAliveInterval.TotalSeconds;
            }
            set {
                // The value is taken as seconds, e.g. 45 becomes 00:00:45; no check is made for
                // negative values here.
                m_engine.KeepAliveInterval = new TimeSpan( 0, 0, value );
            }
        }

        /// <summary>
        /// Called from the download and upload stream callbacks to ping the command channel while
        /// data flows, at most once per KeepAliveInterval. Example: with a 30-second interval and
        /// the last keep-alive at 10:00:00, a read at 10:00:20 sends nothing and a read at 10:00:31
        /// sends one and moves m_lastKeepAlive to 10:00:31.
        /// </summary>
        private void KeepAlive() {
            // The channel is read once through the locked CommandChannel property, so a concurrent
            // release that nulls m_commandChannel cannot change the channel between the checks and
            // the call.
            FtpCommandChannel commandChannel = CommandChannel;
            if( commandChannel != null ) {
                DateTime now = DateTime.Now;
                if( ( commandChannel.Engine.KeepAliveInterval != TimeSpan.Zero )
                    && ( now.Subtract( m_lastKeepAlive ) >= commandChannel.Engine.KeepAliveInterval ) ) {
                    // The timestamp moves before the send, so a KeepAlive that throws is not
                    // retried on the very next read; the stream callbacks ignore that exception.
                    m_lastKeepAlive = now;
                    commandChannel.KeepAlive();
                }
            }
        }

        /// <summary>
        /// Read by GetDataCommand for every transfer to choose the passive or port command;
        /// defaults to true. It is also the fallback input of ValidateFxpPassiveServer when neither
        /// FxpPassiveTransfer is set.
        /// </summary>
        public bool PassiveTransfer {
            get {
                return m_passiveTransfer;
            }
            set {
                m_passiveTransfer = value;
            }
        }

        /// <summary>
        /// Consulted first by ValidateFxpPassiveServer, source before target, when FxpCopy is
        /// called without an explicit passive server; its default of true makes the source the
        /// passive side unless changed.
        /// </summary>
        [Obsolete( "Provide the passive FXP server as parameter of the FtpClient.FxpCopy() method instead" )]
        public bool FxpPassiveTransfer {
            get {
                return m_fxpPassiveTransfer;
            }
            set {
                m_fxpPassiveTransfer = value;
            }
        }

        public RepresentationType RepresentationType {
            get {
                return m_representationType;
            }
            set {
                // Enum.IsDefined rejects numeric casts that match no named member. The value is
                // used by GetTypeCommand when SendTypeCommand is on, and FxpCopy requires both
                // clients to hold the same value.
                if( !Enum.IsDefined( typeof( RepresentationType ), value ) )
                    throw new System.ArgumentException( "RepresentationType" );

                m_representationType = value;
            }
        }

        /// <summary>
        /// When true, the single-file SendFile overloads whose store command reports a positive
        /// local size, SendMultipleFiles and FxpCopy add an allocation command before the store; a
        /// zero-length file never gets one.
        /// </summary>
        public bool PreAllocateStorage {
            get {
                return m_preAllocateStorage;
            }
            set {
                m_preAllocateStorage = value;
            }
        }

        /// <summary>
        /// The same list object for the life of the client; it is handed to listing sequences, and
        /// its ParsingListingLine event is forwarded only while a command channel exists. The
        /// constructor seeds it with four default parsers.
        /// </summary>
        public FtpListingParserList ListingParsers {
            get {
                return m_parsers;
            }
        }

        public TextWriter TraceWriter {
            get {
                // Delegates to the engine's tracing writer; a null assignment is passed straight
                // through to the engine.
                return m_engine.Tracing.Writer;
            }
            set {
                m_engine.Tracing.Writer = value;
            }
        }

        //FtpClient read-only properties
        public FtpClientState State {
            get {
                FtpClientState state;

                // Reads m_state under m_lock so a thread other than the one running the operation
                // sees the value written by SetState, ResetState or ForceState.
                lock( m_lock ) {
                    state = m_state;
                }

                return state;
            }
        }

        public bool Connected {
            get {
                bool connected;

                lock( m_lock ) {
                    // Tests the Connected flag bit rather than equality, so every busy state that
                    // carries this bit also reports connected.
                    connected = ( ( m_state & FtpClientState.Connected ) == FtpClientState.Connected );
                }

                return connected;
            }
        }

        public bool Busy {
            get {
                bool busy;

                lock( m_lock ) {
                    // True between SetState and the matching ResetState, including the whole time
                    // a stream returned by GetDownloadStream or GetUploadStream stays open.
                    busy = ( ( m_state & FtpClientState.Busy ) == FtpClientState.Busy );
                }

                return busy;
            }
        }

        //FtpClient methods and properties
        internal virtual FtpCommandChannel SetState( FtpClientState newState ) {
            // Claims the client for an operation and returns the channel it must use; every
            // operation pairs it with ResetState or, on a failed connect, ForceState. Only states
            // that carry the Busy bit are accepted.
            if( ( newState & FtpClientState.Busy ) != FtpClientState.Busy )
                throw new FtpInternalException( "Cannot set the state to a non-busy state. Use ResetState." );

            FtpClientState oldState = FtpClientState.NotConnected;
            FtpCommandChannel commandChannel = null;

            lock( m_lock ) {
                // From NotConnected the only allowed move is Connecting, which also creates and
                // wires the command channel through GetSafeCommandChannel.
                if( m_state == FtpClientState.NotConnected ) {
                    if( newState != FtpClientState.Connecting )
                        throw new FtpInvalidStateException( "Cannot perform the requested operation because the FTP client is not yet connected to an FTP server." );

                    commandChannel = GetSafeCommandChannel();
                }
                else {
                    // Once a channel exists, Connecting is refused, and a busy client accepts only
                    // Disconnecting, so Disconnect can take over from a running operation while
                    // any other second operation throws.
                    if( newState == FtpClientState.Connecting )
                        throw new FtpInvalidStateException( "Cannot perform the requested operation because the FTP client is already connected to an FTP server." );
                    // Busy takes m_lock again; Monitor locks are reentrant on the same thread, so
                    // this nested acquire does not block.
                    if( Busy && ( newState != FtpClientState.Disconnecting ) )
                        throw new FtpInvalidStateException( "Cannot perform the requested operation because the FTP client is already processing a command." );

                    commandChannel = this.m_commandChannel;
                }
                // State and channel are settled inside the lock, but StateChanged is raised after
                // the lock is released, so handlers can read State or call into the client without
                // running under m_lock.
                oldState = m_state;
                m_state = newState;
            }

            OnStateChanged( oldState, newState );

            return commandChannel;
        }

        /// <summary>
        /// Ends an operation started with SetState. It acts only when the channel is still the
        /// current one and the state is still the one the operation set; if ForceState or another
        /// change has replaced either meanwhile, nothing changes and no StateChanged event is
        /// raised.
        /// </summary>
        internal virtual void ResetState( FtpCommandChannel commandChannel, FtpClientState originalState ) {
            if( commandChannel == null )
                throw new ArgumentNullException( "commandChannel" );

            FtpClientState newState = FtpClientState.NotConnected;
            lock( m_lock ) {
                if( ( commandChannel == m_commandChannel ) && ( this.m_state == originalState ) ) {
                    // Ending a Disconnecting operation drops the channel and the host name and
                    // leaves NotConnected; ending any other operation returns to Connected and
                    // asks the channel to resume monitoring its connection.
                    switch( this.m_state ) {
                        case FtpClientState.Disconnecting: {
                            m_state = FtpClientState.NotConnected;
                            ReleaseCommandChannel();
                            m_hostName = String.Empty;
                            break;
                        }
                        default: {
                            m_state = FtpClientState.Connected;
                            commandChannel.MonitorConnectionState();
                            break;
                        }
                    }
                    newState = m_state;
                }
                else
                    originalState = FtpClientState.NotConnected;
            }

            // originalState was set to NotConnected above when nothing changed, which suppresses
            // the event here.
            if( originalState != FtpClientState.NotConnected )
                OnStateChanged( originalState, newState );
        }

        /// <summary>
        /// Drops the connection bookkeeping without sending anything; used when a Connect fails and
        /// by OnDisconnected. Only NotConnected is accepted. A channel that is no longer current is
        /// ignored, so a late Disconnected event from an old channel cannot tear down a newer
        /// connection.
        /// </summary>
        internal virtual void ForceState( FtpCommandChannel commandChannel, FtpClientState newState ) {
            if( commandChannel == null )
                throw new ArgumentNullException( "commandChannel" );
            if( newState != FtpClientState.NotConnected )
                throw new FtpInternalException( "Cannot force any other state than NotConnected." );

            FtpClientState oldState = FtpClientState.NotConnected;

            lock( m_lock ) {
                if( commandChannel == this.m_commandChannel ) {
                    oldState = this.m_state;
                    m_state = newState;
                    ReleaseCommandChannel();
                    m_hostName = String.Empty;
                }
            }

            // oldState keeps its NotConnected initial value when the channel did not match, and no
            // event fires when the client was already NotConnected either.
            if( oldState != FtpClientState.NotConnected )
                OnStateChanged( oldState, newState );
        }

        /// <summary>
        /// Hooks around Abort, which runs without SetState; the base versions keep no state, and
        /// FinishStateless receives whatever InitStateless returned.
        /// </summary>
        internal virtual Object InitStateless() {
            return null;
        }

        internal virtual void FinishStateless( Object state ) {
        }

        public IPEndPoint ServerAddress {
            get {
                IPEndPoint serverAddress = null;
                lock( m_lock ) {
                    // ServerAddress is null while no command channel exists, that is before the
                    // first Connect and after the channel is released.
                    if( m_commandChannel != null ) {
                        serverAddress = m_commandChannel.CachedServerAddress;
                    }
                }
                return serverAddress;
            }
        }

        public string HostName {
            get {
                // Set by DoConnect from the connect command before the connection exchange runs,
                // cleared to empty when ResetState or ForceState releases the channel;
                // Authenticate passes it to the AUTH command.
                return m_hostName;
            }
        }

        public bool SendTypeCommand {
            get {
                // When false, GetTypeCommand returns null unless ASCII is forced, and the transfer
                // sequences receive that null in place of a TYPE command.
                return m_sendTypeCommand;
            }
            set {
                m_sendTypeCommand = value;
            }
        }

        public int Timeout {
            get {
                // Stored on the engine as a TimeSpan of whole seconds and also passed to
                // AcquireDataStream by GetDownloadStream and GetUploadStream. Zero is accepted;
                // negative values throw.
                return ( int ) ( m_engine.DefaultTimeout.TotalSeconds );
            }
            set {
                if( value < 0 )
                    Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "Timeout", value, "The timeout value cannot be less than zero." );

                m_engine.DefaultTimeout = new TimeSpan( 0, 0, value );
            }
        }

        public IPEndPoint LocalAddress {
            get {
                IPEndPoint localAddress = null;

                //try to retrieve the current local address from the current command channel (if there is one)
                lock( m_lock ) {
                    // Prefers the current channel's LocalAddress and falls back to the engine's
                    // configured value while no channel exists.
                    if( m_commandChannel != null ) {
                        localAddress = m_commandChannel.LocalAddress;
                    }
                }

                //if the current command channel is not available, try the engine default local address
                if( localAddress == null ) {
                    localAddress = m_engine.LocalAddress;
                }

                return localAddress;
            }
            set {
                // Only the engine default changes; every Connect overload reads
                // m_engine.LocalAddress when it builds the connect command, so the new value
                // applies from the next connection.
                m_engine.LocalAddress = value;
            }
        }

        public IPEndPoint LocalDataAddress {
            get {
                // Passed to the passive or port command by GetDataCommand on every data transfer.
                return m_engine.LocalDataAddress;
            }
            set {
                m_engine.LocalDataAddress = value;
            }
        }

        public char ServerFolderSeparator {
            get {
                return m_serverFolderSeparator;
            }
            set {
                // Zero disables translation in ServerToLocal and LocalToServer; any other value
                // must lie in the range 32 to 127, so control characters and characters above 127
                // throw.
                if( value != '\0' ) {
                    if( ( value < ' ' ) || ( value > 127 ) ) {
                        throw ( new ArgumentException( "Only standard ASCII chars are permitted, or zero to disable folder separator replacement.", "ServerFolderSeparator" ) );
                    }
                }

                m_serverFolderSeparator = value;
            }
        }

        /// <summary>
        /// Converts a path sent back by the server to the local separator, e.g. with '/' on
        /// Windows, "pub/docs" becomes "pub\docs".
        /// </summary>
        internal string ServerToLocal( string path ) {
            if( m_serverFolderSeparator == '\0' ) {
                return path;
            }
            return path.Replace( m_serverFolderSeparator, System.IO.Path.DirectorySeparatorChar );
        }

        /// <summary>
        /// Applied to every path argument before it is sent; with '/' on Windows, "pub\docs\a.txt"
        /// is sent as "pub/docs/a.txt". On a platform whose separator already is '/', the default
        /// setting leaves paths unchanged.
        /// </summary>
        internal string LocalToServer( string path ) {
            if( m_serverFolderSeparator == '\0' ) {
                return path;
            }
            return path.Replace( System.IO.Path.DirectorySeparatorChar, m_serverFolderSeparator );
        }

        public Encoding Encoding {
            get {
                return m_engine.Encoding;
            }
            set {
                // Null throws so the engine never receives a null encoding.
                if( value == null )
                    throw new ArgumentNullException( "Encoding" );

                m_engine.Encoding = value;
            }
        }

        public ProxyClient Proxy {
            get {
                return m_proxy;
            }
            set {
                // The check and the assignment run under m_lock, so a Connect cannot pass SetState
                // between them; State re-enters the same lock. Every Connect overload reads
                // m_proxy to choose the proxy-aware connect commands.
                lock( m_lock ) {
                    // cannot set the proxy if the client is not in the correct state
                    if( State != FtpClientState.NotConnected ) {
                        throw new FtpInvalidStateException( "The active proxy can only be changed when the FtpClient is not connected." );
                    }

                    m_proxy = value;
                }
            }
        }

        public TransferMode TransferMode {
            get {
                // Changed only by ChangeTransferMode after the server accepts the new mode;
                // FxpCopy requires both clients to hold the same value.
                return m_transferMode;
            }
        }

        public ISynchronizeInvoke SynchronizingObject {
            get {
                // When set, Fire methods marshal events through Invoke if the object reports
                // InvokeRequired, and blocking calls pump Windows messages through
                // WaitForAsyncOperation while they wait.
                return m_synchronizingObject;
            }
            set {
                m_synchronizingObject = value;
            }
        }

        public bool SendTelnetInterruptSignal {
            get {
                // Passed to the QUIT command built by Disconnect and the ABOR command built by
                // Abort.
                return m_sendTelnetInterruptSignal;
            }
            set {
                m_sendTelnetInterruptSignal = value;
            }
        }

        public bool UseRemoteAddress {
            get {
                // The getter checks the engine for null while the setter does not; m_engine is
                // assigned by its field initializer at construction.
                if( m_engine == null ) {
                    throw new FtpInternalException( "Ftp engine is null." );
                }
                return m_engine.UseRemoteAddress;
            }
            set {
                m_engine.UseRemoteAddress = value;
            }
        }

        public ListingMethod ListingMethod {
            get {
                return m_currentListingMethod;
            }
            protected set {
                // Automatic is refused here; ChangeListingMethod resolves it to Standard or
                // MachineFormat before assigning.
                if( ( value != ListingMethod.Standard ) && ( value != ListingMethod.MachineFormat ) ) {
                    throw new System.ArgumentException( "Unsupported current listing value" );
                }
                m_currentListingMethod = value;
            }
        }

        public DataChannelProtection DataChannelProtection {
            get {
                return m_currentDataChannelprotection;
            }
            protected set {
                // Assigned after a PROT command completes, from the protection the command
                // reports. FxpCopy requires both clients to agree and switches to SSL client
                // negotiation when the value is Private.
                if( !Enum.IsDefined( typeof( DataChannelProtection ), value ) )
                    throw new System.ArgumentException( "Invalid enumeration value.", "dataProtection" );

                m_currentDataChannelprotection = value;
            }
        }

        //FtpClient methods
        private void DoExecuteCommand( FtpCommandChannel commandChannel, BaseFtpCommand command ) {
            // Runs one command or sequence on the given channel: begin it asynchronously, pump
            // messages while it runs when a synchronizing object is set, then EndExecute to
            // collect the outcome. Nearly every operation in this class funnels through here.
            IAsyncResult commandResult = command.BeginExecute( commandChannel, null, null );
            OnWaitingForAsyncOperation( commandResult );
            command.EndExecute( commandResult );
        }

        /// <summary>
        /// Shared by every Connect overload after SetState(Connecting) has produced the channel.
        /// </summary>
        private void DoConnect( FtpCommandChannel commandChannel, ConnectFtpCommand command ) {
            // Store the hostname here because in case of host named connection, we need to compare with it
            // to see if we use a certificate (if required by the server), but FtpClient.Login is called
            // after FtpClient.Connect and the return value from the reverse DNS lookup can be not equal.
            m_hostName = command.HostName;
            this.DoExecuteCommand( commandChannel, command );
        }

        /// <summary>
        /// Plain connect without an explicit port; the proxy command is chosen when Proxy is set.
        /// On any failure ForceState releases the channel so the client is NotConnected and Connect
        /// can be retried; on success ResetState moves Connecting to Connected.
        /// </summary>
        public void Connect( string hostName ) {
            if( hostName == null )
                throw new ArgumentNullException( "hostName" );
            if( hostName.Length == 0 )
                throw new ArgumentException( "The hostName cannot be empty.", "hostName" );

            // On a client that already has a channel SetState throws here before anything is sent.
            FtpCommandChannel commandChannel = SetState( FtpClientState.Connecting );
            try {
                // The using disposes the connect command as soon as the exchange finishes, before
                // the state is reset.
                using( ConnectFtpCommand command = ( m_proxy == null )
                    ? new ConnectFtpCommand( m_engine.LocalAddress, hostName )
                    : new ConnectProxyFtpCommand( m_engine.LocalAddress, hostName, m_proxy ) ) {
                    this.DoConnect( commandChannel, command );
                }

                ResetState( commandChannel, FtpClientState.Connecting );
            }
            catch {
                ForceState( commandChannel, FtpClientState.NotConnected );
                throw;
            }
        }

        /// <summary>
        /// With AuthenticationMethod.None this behaves like Connect(hostName); otherwise it uses an
        /// SSL connect command and, once the client is Connected, negotiates the protection buffer
        /// size and a Private data channel as two further busy operations.
        /// </summary>
        public void Connect( string hostName, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate ) {
            if( hostName == null )
                throw new ArgumentNullException( "hostName" );
            if( hostName.Length == 0 )
                throw new ArgumentException( "The hostName cannot be empty.", "hostName" );
            if( !Enum.IsDefined( typeof( AuthenticationMethod ), authenticationMethod ) )
                throw new ArgumentException( "Invalid enumeration value.", "authenticationMethod" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.Connecting );
            try {
                ConnectFtpCommand command = null;

                if( authenticationMethod == AuthenticationMethod.None ) {
                    command = ( m_proxy == null )
                        ? new ConnectFtpCommand( m_engine.LocalAddress, hostName )
                        : new ConnectProxyFtpCommand( m_engine.LocalAddress, hostName, m_proxy );
                }
                else {
                    command = ( m_proxy == null )
                       ? new ConnectSslFtpCommand( m_engine.LocalAddress, hostName, authenticationMethod, verificationFlags, clientCertificate )
                       : new ConnectSslProxyFtpCommand( m_engine.LocalAddress, hostName, authenticationMethod, verificationFlags, clientCertificate, m_proxy );
                }
                using( command ) {
                    this.DoConnect( commandChannel, command );
                }

                // ResetState must come before the PBSZ and PROT calls below, because each of them
                // calls SetState and would be refused while the client is still Connecting.
                ResetState( commandChannel, FtpClientState.Connecting );

                // is there an authentification specified?
                if( authenticationMethod != AuthenticationMethod.None ) {
                    // some server require PBSZ and PROT commands before we can user data commands
                    ChangeProtectedBufferSize( new ProtectedBufferSizeFtpCommand() );
                    // we have to explicitly use the same dataProtection and sslProtocol
                    ChangeDataChannelProtection( DataChannelProtection.Private, ( SslProtocols ) authenticationMethod );
                }

            }
            catch {
                // A failure in PBSZ or PROT also lands here, so a server that rejects them leaves
                // the client disconnected rather than connected.
                ForceState( commandChannel, FtpClientState.NotConnected );
                throw;
            }
        }

        public void Connect( string hostName, int port ) {
            if( hostName == null )
                throw new ArgumentNullException( "hostName" );
            if( hostName.Length == 0 )
                throw new ArgumentException( "The hostName cannot be empty.", "hostName" );
            // Port 0 passes this check; 65535 is the highest TCP port number.
            if( ( port < 0 ) || ( port > 65535 ) )
                Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "port", port, "The port is out of range." );

            FtpCommandChannel commandChannel = SetState( FtpClientState.Connecting );
            try {
                using( ConnectFtpCommand command = ( m_proxy == null )
                    ? new ConnectFtpCommand( m_engine.LocalAddress, hostName, port )
                    : new ConnectProxyFtpCommand( m_engine.LocalAddress, hostName, port, m_proxy ) ) {
                    this.DoConnect( commandChannel, command );
                }

                ResetState( commandChannel, FtpClientState.Connecting );
            }
            catch {
                ForceState( commandChannel, FtpClientState.NotConnected );
                throw;
            }
        }

        /// <summary>
        /// Same flow as the host-name secure overload, with the explicit port passed to whichever
        /// of the four connect commands is chosen.
        /// </summary>
        public void Connect( string hostName, int port, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags,
            Certificate clientCertificate ) {
            if( hostName == null )
                throw new ArgumentNullException( "hostName" );
            if( hostName.Length == 0 )
                throw new ArgumentException( "The hostName cannot be empty.", "hostName" );
            if( ( port < 0 ) || ( port > 65535 ) )
                Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException( "port", port, "The port is out of range." );
            if( !Enum.IsDefined( typeof( AuthenticationMethod ), authenticationMethod ) )
                throw new ArgumentException( "Invalid enumeration value.", "authenticationMethod" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.Connecting );
            try {
                ConnectFtpCommand command = null;
                if( authenticationMethod == AuthenticationMethod.None ) {
                    command = ( m_proxy == null )
                       ? new ConnectFtpCommand( m_engine.LocalAddress, hostName, port )
                       : new ConnectProxyFtpCommand( m_engine.LocalAddress, hostName, port, m_proxy );
                }
                else {
                    command = ( m_proxy == null )
                        ? new ConnectSslFtpCommand( m_engine.LocalAddress, hostName, port, authenticationMethod, verificationFlags, clientCertificate )
                        : new ConnectSslProxyFtpCommand( m_engine.LocalAddress, hostName, port, authenticationMethod, verificationFlags, clientCertificate, m_proxy );
                }
                using( command ) {
                    this.DoConnect( commandChannel, command );
                }

                ResetState( commandChannel, FtpClientState.Connecting );

                // is there an authentification specified?
                if( authenticationMethod != AuthenticationMethod.None ) {
                    // some server require PBSZ and PROT commands before we can user data commands
                    ChangeProtectedBufferSize( new ProtectedBufferSizeFtpCommand() );
                    // we have to explicitly use the same dataProtection and sslProtocol
                    ChangeDataChannelProtection( DataChannelProtection.Private, ( SslProtocols ) authenticationMethod );
                }
            }
            catch {
                ForceState( commandChannel, FtpClientState.NotConnected );
                throw;
            }
        }

        public void Connect( IPEndPoint serverAddress ) {
            if( serverAddress == null )
                throw new ArgumentNullException( "serverAddress" );

            // Port 0 is replaced by 21, the standard FTP control port; the assignment changes the
            // caller's IPEndPoint object itself.
            if( serverAddress.Port == 0 )
                serverAddress.Port = 21;

            FtpCommandChannel commandChannel = SetState( FtpClientState.Connecting );
            try {
                using( ConnectFtpCommand command = ( m_proxy == null )
                    ? new ConnectFtpCommand( m_engine.LocalAddress, serverAddress )
                    : new ConnectProxyFtpCommand( m_engine.LocalAddress, serverAddress, m_proxy ) ) {
                    this.DoConnect( commandChannel, command );
                }

                ResetState( commandChannel, FtpClientState.Connecting );
            }
            catch {
                ForceState( commandChannel, FtpClientState.NotConnected );
                throw;
            }
        }

        public void Connect( IPEndPoint serverAddress, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags,
            Certificate clientCertificate ) {
            if( serverAddress == null )
                throw new ArgumentNullException( "serverAddress" );

            // A zero port defaults to 21 for plain connections and 990 for secure ones, e.g. an
            // endpoint with port 0 and AuthenticationMethod.Tls connects on 990. The caller's
            // endpoint is changed in place.
            if( serverAddress.Port == 0 ) {
                if( authenticationMethod == AuthenticationMethod.None )
                    serverAddress.Port = 21;
                else
                    serverAddress.Port = 990; // FtpSecureUrlPort
            }

            FtpCommandChannel commandChannel = SetState( FtpClientState.Connecting );
            try {
                ConnectFtpCommand command = null;
                if( authenticationMethod == AuthenticationMethod.None ) {
                    command = ( m_proxy == null )
                       ? new ConnectFtpCommand( m_engine.LocalAddress, serverAddress )
                       : new ConnectProxyFtpCommand( m_engine.LocalAddress, serverAddress, m_proxy );
                }
                else {
                    command = ( m_proxy == null )
                        ? new ConnectSslFtpCommand( m_engine.LocalAddress, serverAddress, authenticationMethod, verificationFlags, clientCertificate )
                        : new ConnectSslProxyFtpCommand( m_engine.LocalAddress, serverAddress, authenticationMethod, verificationFlags, clientCertificate, m_proxy );
                }
                using( command ) {
                    this.DoConnect( commandChannel, command );
                }

                ResetState( commandChannel, FtpClientState.Connecting );

                // is there an authentification specified?
                if( authenticationMethod != AuthenticationMethod.None ) {
                    // some server require PBSZ and PROT commands before we can user data commands
                    ChangeProtectedBufferSize( new ProtectedBufferSizeFtpCommand() );
                    // we have to explicitly use the same dataProtection and sslProtocol
                    ChangeDataChannelProtection( DataChannelProtection.Private, ( SslProtocols ) authenticationMethod );
                }
            }
            catch {
                ForceState( commandChannel, FtpClientState.NotConnected );
                throw;
            }
        }

        /// <summary>
        /// Runs AUTH, PBSZ and PROT as one sequence so the data-channel protection is negotiated
        /// right after the control channel is secured; DataChannelProtection is updated only after
        /// the whole sequence returns, and only when a PROT command was supplied.
        /// </summary>
        private void DoAuthenticate( FtpCommandChannel commandChannel, AuthenticationFtpCommand authCommand, DataChannelProtectionFtpCommand protCommand ) {
            // create sequence with protocol commands to use 
            using( SslAuthenticationFtpCommandSequence sequence = new SslAuthenticationFtpCommandSequence(
                authCommand, new ProtectedBufferSizeFtpCommand(), protCommand ) ) {
                this.DoExecuteCommand( commandChannel, sequence );

                if( protCommand != null )
                    this.DataChannelProtection = protCommand.Protection;
            }
        }

        public void Authenticate( AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataProtection ) {
            // Upgrades an already connected plain session. Only Ssl and Tls are accepted and any
            // other value throws before the state changes; ResetState in the finally returns the
            // client to Connected even when the handshake fails.
            switch( authenticationMethod ) {
                case AuthenticationMethod.Ssl:
                case AuthenticationMethod.Tls:
                if( !Enum.IsDefined( typeof( DataChannelProtection ), dataProtection ) )
                    throw new ArgumentException( "Invalid enumeration value.", "dataProtection" );

                FtpCommandChannel commandChannel = SetState( FtpClientState.Authenticating );
                try {
                    // HostName is the name given to Connect, stored earlier by DoConnect.
                    AuthenticationFtpCommand authCommand = new AuthenticationFtpCommand(
                        this.HostName, authenticationMethod, verificationFlags, clientCertificate );
                    DataChannelProtectionFtpCommand protCommand = new DataChannelProtectionFtpCommand(
                        dataProtection, ( SslProtocols ) authenticationMethod );
                    this.DoAuthenticate( commandChannel, authCommand, protCommand );
                }
                finally {
                    ResetState( commandChannel, FtpClientState.Authenticating );
                }
                break;

                default:
                throw new System.ArgumentException( "Invalid authentication method value.", "authenticationMethod" );
            }
        }

        public void Authenticate( AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate ) {
            // Passes DataChannelProtection.Clear, so only the control channel is secured.
            Authenticate( authenticationMethod, verificationFlags, clientCertificate, DataChannelProtection.Clear );
        }

        private void DoLogin( FtpCommandChannel commandChannel, UserFtpCommand userCommand, PasswordFtpCommand passwordCommand, AccountFtpCommand accountCommand ) {
            // accountCommand is null when no account name is given, and that null is handed to the
            // login sequence as it is.
            using( LoginFtpCommandSequence command = new LoginFtpCommandSequence( userCommand, passwordCommand, accountCommand ) ) {
                this.DoExecuteCommand( commandChannel, command );
            }
        }

        public void Login() {
            FtpCommandChannel commandChannel = SetState( FtpClientState.LoggingIn );
            try {
                // Uses the parameterless USER and PASS commands, whose values come from those
                // command types.
                this.DoLogin( commandChannel, new UserFtpCommand(), new PasswordFtpCommand(), null );
            }
            finally {
                ResetState( commandChannel, FtpClientState.LoggingIn );
            }
        }

        public void Login( String userName, String password ) {
            // Null user name or password throws; empty strings are accepted and passed to the
            // commands unchanged.
            if( userName == null )
                throw new ArgumentNullException( "userName" );
            if( password == null )
                throw new ArgumentNullException( "password" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.LoggingIn );
            try {
                this.DoLogin( commandChannel, new UserFtpCommand( userName ), new PasswordFtpCommand( password ), null );
            }
            finally {
                ResetState( commandChannel, FtpClientState.LoggingIn );
            }
        }

        public void Login( String userName, String password, String accountName ) {
            if( userName == null )
                throw new ArgumentNullException( "userName" );
            if( password == null )
                throw new ArgumentNullException( "password" );
            if( accountName == null )
                throw new ArgumentNullException( "accountName" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.LoggingIn );
            try {
                this.DoLogin( commandChannel, new UserFtpCommand( userName ), new PasswordFtpCommand( password ), new AccountFtpCommand( accountName ) );
            }
            finally {
                ResetState( commandChannel, FtpClientState.LoggingIn );
            }
        }

        public void ChangeTransferMode( TransferMode transferMode ) {
            // m_transferMode is assigned only after the command executes without throwing, so a
            // refused mode leaves TransferMode unchanged. No enum check is made on transferMode.
            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingTransferMode );
            try {
                using( TransferModeFtpCommand command = new TransferModeFtpCommand( transferMode ) ) {
                    DoExecuteCommand( commandChannel, command );
                    m_transferMode = transferMode;
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingTransferMode );
            }
        }

        private void DoChangeUser( FtpCommandChannel commandChannel, UserFtpCommand userCommand, PasswordFtpCommand passwordCommand, AccountFtpCommand accountCommand ) {
            // Prefixes REIN so the server resets the session before the new USER, PASS and
            // optional ACCT commands run as one sequence.
            using( ChangeUserFtpCommandSequence command = new ChangeUserFtpCommandSequence( new ReinitFtpCommand(), userCommand, passwordCommand, accountCommand ) ) {
                this.DoExecuteCommand( commandChannel, command );
            }
        }

        public void ChangeUser() {
            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingUser );
            try {
                this.DoChangeUser( commandChannel, new UserFtpCommand(), new PasswordFtpCommand(), null );
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingUser );
            }
        }

        public void ChangeUser( String userName, String password ) {
            if( userName == null )
                throw new ArgumentNullException( "userName" );
            if( password == null )
                throw new ArgumentNullException( "password" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingUser );
            try {
                this.DoChangeUser( commandChannel, new UserFtpCommand( userName ), new PasswordFtpCommand( password ), null );
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingUser );
            }
        }

        public void ChangeUser( String userName, String password, String accountName ) {
            if( userName == null )
                throw new ArgumentNullException( "userName" );
            if( password == null )
                throw new ArgumentNullException( "password" );
            if( accountName == null )
                throw new ArgumentNullException( "accountName" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingUser );
            try {
                this.DoChangeUser( commandChannel, new UserFtpCommand( userName ), new PasswordFtpCommand( password ), new AccountFtpCommand( accountName ) );
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingUser );
            }
        }

        public void Disconnect() {
            // Takes the Disconnecting state, which SetState allows even while another operation is
            // busy, sends QUIT and then always closes the channel in the finally. An exception
            // from QUIT is caught and not rethrown. On a client with no channel SetState throws
            // before anything is sent.
            FtpCommandChannel commandChannel = SetState( FtpClientState.Disconnecting );
            QuitFtpCommand command = new QuitFtpCommand( m_sendTelnetInterruptSignal );
            try {
                using( command ) {
                    IAsyncResult commandResult = command.BeginExecute( commandChannel, null, null );
                    OnWaitingForAsyncOperation( commandResult );
                    command.EndExecute( commandResult );
                }
            }
            catch( System.Exception ) {
                command.Dispose();
            }
            finally {
                // No ResetState call is made here; the state leaves Disconnecting through
                // ResetState or ForceState, the latter reached by OnDisconnected, which
                // GetSafeCommandChannel wires to the channel's Disconnected event.
                commandChannel.Disconnect();
            }
        }

        private String DoGetCurrentFolder( FtpCommandChannel commandChannel, CurrentFolderFtpCommand command ) {
            // Returns the folder exactly as the command parsed it from the reply; GetCurrentFolder
            // applies the separator translation.
            using( command ) {
                DoExecuteCommand( commandChannel, command );
                return command.CurrentFolder;
            }
        }

        public String GetCurrentFolder() {
            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingCurrentFolder );
            try {
                using( CurrentFolderFtpCommand command = new CurrentFolderFtpCommand() ) {
                    // With the default separator on Windows, a server reply of "/pub/docs" is
                    // returned as "\pub\docs".
                    return ServerToLocal( DoGetCurrentFolder( commandChannel, command ) );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.GettingCurrentFolder );
            }
        }

        public void ChangeCurrentFolder( String folder ) {
            // Only null is rejected; an empty folder string is translated and sent as it is.
            if( folder == null )
                throw new ArgumentNullException( "folder" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingCurrentFolder );
            try {
                using( ChangeFolderFtpCommand command = new ChangeFolderFtpCommand( LocalToServer( folder ) ) ) {
                    this.DoExecuteCommand( commandChannel, command );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingCurrentFolder );
            }
        }

        public void ChangeDataChannelProtection( DataChannelProtection dataChannelProtection, SslProtocols sslProtocol ) {
            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingDataChannelProtection );
            try {
                // DataChannelProtection takes the value read from command.Protection after the
                // command completes.
                using( DataChannelProtectionFtpCommand command = new DataChannelProtectionFtpCommand( dataChannelProtection, sslProtocol ) ) {
                    IAsyncResult commandResult = command.BeginExecute( commandChannel, null, null );
                    OnWaitingForAsyncOperation( commandResult );
                    command.EndExecute( commandResult );
                    this.DataChannelProtection = command.Protection;
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingDataChannelProtection );
            }
        }

        public void ChangeToParentFolder() {
            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingToParentFolder );
            try {
                // Takes no path, so no separator translation is involved.
                using( ChangeToParentFolderFtpCommand command = new ChangeToParentFolderFtpCommand() ) {
                    IAsyncResult commandResult = command.BeginExecute( commandChannel, null, null );
                    OnWaitingForAsyncOperation( commandResult );
                    command.EndExecute( commandResult );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingToParentFolder );
            }
        }

        public void CreateFolder( String folder ) {
            // Null and empty names are rejected before SetState, so invalid arguments never change
            // State.
            if( folder == null )
                throw new ArgumentNullException( "folder" );
            if( folder.Length == 0 )
                throw new ArgumentException( "The folder name cannot be empty.", "folder" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.CreatingFolder );
            try {
                using( CreateFolderFtpCommand command = new CreateFolderFtpCommand( LocalToServer( folder ) ) ) {
                    this.DoExecuteCommand( commandChannel, command );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.CreatingFolder );
            }
        }

        public void DeleteFolder( String folder ) {
            if( folder == null )
                throw new ArgumentNullException( "folder" );
            if( folder.Length == 0 )
                throw new ArgumentException( "The folder name cannot be empty.", "folder" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.DeletingFolder );
            try {
                using( RemoveFolderFtpCommand command = new RemoveFolderFtpCommand( LocalToServer( folder ) ) ) {
                    this.DoExecuteCommand( commandChannel, command );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.DeletingFolder );
            }
        }

        public void DeleteFolder( String folder, bool recursive ) {
            if( folder == null )
                throw new ArgumentNullException( "folder" );
            if( folder.Length == 0 )
                throw new ArgumentException( "The folder name cannot be empty.", "folder" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.DeletingFolder );
            try {
                folder = LocalToServer( folder );
                // With recursive true, the delete sequence gets this client and the listing
                // parsers so it can list the folder's contents; with false a single remove-folder
                // command is sent, as in DeleteFolder(folder).
                if( recursive ) {
                    using( DeleteFolderFtpCommandSequence command = new DeleteFolderFtpCommandSequence( folder, this, m_parsers ) ) {
                        this.DoExecuteCommand( commandChannel, command );
                    }
                }
                else {
                    using( RemoveFolderFtpCommand command = new RemoveFolderFtpCommand( folder ) ) {
                        this.DoExecuteCommand( commandChannel, command );
                    }
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.DeletingFolder );
            }
        }

        public void DeleteFile( String file ) {
            if( file == null )
                throw new ArgumentNullException( "file" );
            if( file.Length == 0 )
                throw new ArgumentException( "The file cannot be empty.", "file" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.DeletingFile );
            try {
                using( DeleteFileFtpCommand command = new DeleteFileFtpCommand( LocalToServer( file ) ) ) {
                    this.DoExecuteCommand( commandChannel, command );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.DeletingFile );
            }
        }

        /// <summary>
        /// Puts rename-from and rename-to in one sequence so the pair runs back to back while the
        /// client stays busy, with no other command of this client between them.
        /// </summary>
        private void DoRenameFile( FtpCommandChannel commandChannel, RenameFromFtpCommand renameFrom, RenameToFtpCommand renameTo ) {
            using( RenameFileFtpCommandSequence command = new RenameFileFtpCommandSequence( renameFrom, renameTo ) ) {
                this.DoExecuteCommand( commandChannel, command );
            }
        }

        public void RenameFile( String currentFilename, String newFilename ) {
            if( currentFilename == null )
                throw new ArgumentNullException( "currentFilename" );
            if( newFilename == null )
                throw new ArgumentNullException( "newFilename" );
            if( currentFilename.Length == 0 )
                throw new ArgumentException( "The currentFilename cannot be empty.", "currentFilename" );
            if( newFilename.Length == 0 )
                throw new ArgumentException( "The newFilename cannot be empty.", "newFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.RenamingFile );
            try {
                // Both names go through LocalToServer; the two using statements dispose the
                // commands after the sequence, in reverse order of creation.
                using( RenameFromFtpCommand renameFromCommand = new RenameFromFtpCommand( LocalToServer( currentFilename ) ) )
                using( RenameToFtpCommand renameToCommand = new RenameToFtpCommand( LocalToServer( newFilename ) ) ) {
                    this.DoRenameFile( commandChannel, renameFromCommand, renameToCommand );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.RenamingFile );
            }
        }

        private FtpItemInfoList DoGetFolderContents( FtpCommandChannel commandChannel, String remoteFileMask ) {
            // Passes m_parsers so the sequence turns the raw lines into FtpItemInfoList items;
            // GetFolderContents() passes a null mask.
            using( ListFtpCommandSequence command = new ListFtpCommandSequence( remoteFileMask, false, this, m_parsers ) ) {
                this.DoExecuteCommand( commandChannel, command );
                return command.Items;
            }
        }

        public FtpItemInfoList GetFolderContents( String remoteFileMask ) {
            if( remoteFileMask == null )
                throw new ArgumentNullException( "remoteFileMask" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingFolderContents );
            try {
                return DoGetFolderContents( commandChannel, LocalToServer( remoteFileMask ) );
            }
            finally {
                ResetState( commandChannel, FtpClientState.GettingFolderContents );
            }
        }

        public FtpItemInfoList GetFolderContents() {
            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingFolderContents );
            try {
                return DoGetFolderContents( commandChannel, null );
            }
            finally {
                ResetState( commandChannel, FtpClientState.GettingFolderContents );
            }
        }

        private StringList DoGetRawFolderContents( FtpCommandChannel commandChannel, String remoteFileMask, bool namesOnly ) {
            // No parsers are passed; Lines holds the listing text as received, and namesOnly is
            // forwarded to the sequence.
            using( ListFtpCommandSequence command = new ListFtpCommandSequence( remoteFileMask, namesOnly, this ) ) {
                this.DoExecuteCommand( commandChannel, command );
                return command.Lines;
            }
        }

        public StringList GetRawFolderContents( String remoteFileMask, bool namesOnly ) {
            if( remoteFileMask == null )
                throw new ArgumentNullException( "remoteFileMask" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingFolderContents );
            try {
                return DoGetRawFolderContents( commandChannel, LocalToServer( remoteFileMask ), namesOnly );
            }
            finally {
                ResetState( commandChannel, FtpClientState.GettingFolderContents );
            }
        }

        public StringList GetRawFolderContents( String remoteFileMask ) {
            if( remoteFileMask == null )
                throw new ArgumentNullException( "remoteFileMask" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingFolderContents );
            try {
                return DoGetRawFolderContents( commandChannel, LocalToServer( remoteFileMask ), false );
            }
            finally {
                ResetState( commandChannel, FtpClientState.GettingFolderContents );
            }
        }

        public StringList GetRawFolderContents( bool namesOnly ) {
            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingFolderContents );
            try {
                return DoGetRawFolderContents( commandChannel, null, namesOnly );
            }
            finally {
                ResetState( commandChannel, FtpClientState.GettingFolderContents );
            }
        }

        public StringList GetRawFolderContents() {
            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingFolderContents );
            try {
                return DoGetRawFolderContents( commandChannel, null, false );
            }
            finally {
                ResetState( commandChannel, FtpClientState.GettingFolderContents );
            }
        }

        private void DoReceiveFile( FtpCommandChannel commandChannel, ReceiveFileFtpCommandSequence receiveSequence ) {
            // Subscribes the client to the sequence's progress events only for the transfer and
            // removes them in the finally, so a failed sequence keeps no reference to this client.
            // Removal through a new delegate works because delegates compare equal by target and
            // method.
            receiveSequence.FileTransferStatus += new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
            receiveSequence.ReceivingFile += new TransferringFileEventHandler( OnSequenceReceivingFile );
            try {
                this.DoExecuteCommand( commandChannel, receiveSequence );
            }
            finally {
                receiveSequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                receiveSequence.ReceivingFile -= new TransferringFileEventHandler( OnSequenceReceivingFile );
            }
        }

        public void ReceiveFile( string remoteFilename, string localFilename ) {
            ReceiveFile( remoteFilename, localFilename, false );
        }

        public void ReceiveFile( string remoteFilename, string localFilename, bool append ) {
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( localFilename == null )
                throw new ArgumentNullException( "localFilename" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );
            if( localFilename.Length == 0 )
                throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ReceivingFile );
            try {
                // TYPE may be null when SendTypeCommand is false, and the data command follows
                // PassiveTransfer; this overload sends no restart command.
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                RetrieveFileFtpCommand retrieveCommand = new RetrieveFileFtpCommand(
                    LocalToServer( remoteFilename ), localFilename, !append );
                using( ReceiveFileFtpCommandSequence receiveSequence = new ReceiveFileFtpCommandSequence(
                    typeCommand, dataCommand, null, retrieveCommand ) ) {
                    DoReceiveFile( commandChannel, receiveSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ReceivingFile );
            }
        }

        public void ReceiveFile( string remoteFilename, long offset, string localFilename ) {
            ReceiveFile( remoteFilename, offset, localFilename, false );
        }

        public void ReceiveFile( string remoteFilename, long offset, string localFilename, bool append ) {
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( localFilename == null )
                throw new ArgumentNullException( "localFilename" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );
            if( offset < 0 )
                ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The restart offset cannot be less than zero." );
            if( localFilename.Length == 0 )
                throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ReceivingFile );
            try {
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                // An offset of 0 means a full download and sends no restart command; e.g. offset
                // 1048576 adds a restart command carrying 1048576 before the retrieve.
                RestartFtpCommand restartCommand = ( offset == 0 ) ? null : new RestartFtpCommand( offset );
                RetrieveFileFtpCommand retrieveCommand = new RetrieveFileFtpCommand(
                    LocalToServer( remoteFilename ), localFilename, !append );
                using( ReceiveFileFtpCommandSequence receiveSequence = new ReceiveFileFtpCommandSequence(
                    typeCommand, dataCommand, restartCommand, retrieveCommand ) ) {
                    DoReceiveFile( commandChannel, receiveSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ReceivingFile );
            }
        }

        public void ReceiveFile( string remoteFilename, Stream destination ) {
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( destination == null )
                throw new ArgumentNullException( "destination" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );
            // The destination stream must be writable before the client is claimed; it is handed
            // directly to the retrieve command.
            if( !destination.CanWrite )
                throw new ArgumentException( "The destination stream must be writable.", "destination" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ReceivingFile );
            try {
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                RetrieveFileFtpCommand retrieveCommand = new RetrieveFileFtpCommand(
                    LocalToServer( remoteFilename ), destination );
                using( ReceiveFileFtpCommandSequence receiveSequence = new ReceiveFileFtpCommandSequence(
                    typeCommand, dataCommand, null, retrieveCommand ) ) {
                    DoReceiveFile( commandChannel, receiveSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ReceivingFile );
            }
        }

        public void ReceiveFile( string remoteFilename, long offset, Stream destination ) {
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( destination == null )
                throw new ArgumentNullException( "destination" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );
            if( offset < 0 )
                ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The restart offset cannot be less than zero." );
            if( !destination.CanWrite )
                throw new ArgumentException( "The destination stream must be writable.", "destination" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ReceivingFile );
            try {
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                RestartFtpCommand restartCommand = ( offset == 0 ) ? null : new RestartFtpCommand( offset );
                RetrieveFileFtpCommand retrieveCommand = new RetrieveFileFtpCommand(
                    LocalToServer( remoteFilename ), destination );
                using( ReceiveFileFtpCommandSequence receiveSequence = new ReceiveFileFtpCommandSequence(
                    typeCommand, dataCommand, restartCommand, retrieveCommand ) ) {
                    DoReceiveFile( commandChannel, receiveSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ReceivingFile );
            }
        }

        private void DoReceiveMultipleFiles( FtpCommandChannel commandChannel, ReceiveMultipleFilesFtpCommandSequence sequence ) {
            // Also forwards MultipleFileTransferError so callers see errors the sequence reports
            // for individual files.
            sequence.FileTransferStatus += new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
            sequence.MultipleFileTransferError += new MultipleFileTransferErrorEventHandler( OnSequenceError );
            sequence.ReceivingFile += new TransferringFileEventHandler( OnSequenceReceivingFile );
            try {
                using( sequence ) {
                    this.DoExecuteCommand( commandChannel, sequence );
                }
            }
            finally {
                sequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                sequence.MultipleFileTransferError -= new MultipleFileTransferErrorEventHandler( OnSequenceError );
                sequence.ReceivingFile -= new TransferringFileEventHandler( OnSequenceReceivingFile );
            }
        }

        public void ReceiveMultipleFiles( string remoteFileMask, string localFolder, bool recursive, bool recreateFolderStructure ) {
            if( remoteFileMask == null )
                throw new ArgumentNullException( "remoteFileMask" );
            if( localFolder == null )
                throw new ArgumentNullException( "localFolder" );
            if( localFolder.Length == 0 )
                throw new ArgumentException( "The localFolder cannot be empty.", "localFolder" );

            // An empty mask leaves both the root folder and the filter empty, and the sequence
            // receives those empty strings.
            string remoteRootFolder = string.Empty;
            string remoteFileFilter = string.Empty;
            if( remoteFileMask.Length > 0 ) {
                remoteFileMask = LocalToServer( remoteFileMask );
                try {
                    remoteRootFolder = System.IO.Path.GetDirectoryName( remoteFileMask );
                }
                catch( System.IO.PathTooLongException exception ) {
                    throw new Xceed.FileSystem.FileSystemIOException( "The parent's full name is too long for remote file mask : " + remoteFileMask, null, exception );
                }
                remoteFileFilter = System.IO.Path.GetFileName( remoteFileMask );
            }

            AbstractFolder clientRootFolder = null;
            try {
                // Constructing the DiskFolder before SetState means a bad local folder name throws
                // an ArgumentException without touching the client state.
                clientRootFolder = new DiskFolder( localFolder );
            }
            catch( FileSystemException e ) {
                ThrowException.ThrowArgumentException( "The localFolder does not contain a valid folder name.", "localFolder", e );
            }

            FtpCommandChannel commandChannel = SetState( FtpClientState.ReceivingMultipleFiles );
            try {
                // The sequence receives the client and its parsers so it can list remote folders,
                // plus the recursion and folder-structure flags.
                using( ReceiveMultipleFilesFtpCommandSequence sequence = new ReceiveMultipleFilesFtpCommandSequence(
                        remoteRootFolder, remoteFileFilter, clientRootFolder, recursive, recreateFolderStructure, this, this.ListingParsers ) ) {
                    this.DoReceiveMultipleFiles( commandChannel, sequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ReceivingMultipleFiles );
            }
        }

        private void DoSendFile( FtpCommandChannel commandChannel, SendFileFtpCommandSequence sequence ) {
            // Same subscribe-then-unsubscribe pattern as DoReceiveFile, forwarding SendingFile
            // instead of ReceivingFile.
            sequence.FileTransferStatus += new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
            sequence.SendingFile += new TransferringFileEventHandler( OnSequenceSendingFile );
            try {
                using( sequence ) {
                    this.DoExecuteCommand( commandChannel, sequence );
                }
            }
            finally {
                sequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                sequence.SendingFile -= new TransferringFileEventHandler( OnSequenceSendingFile );
            }
        }

        public void SendFile( string localFilename ) {
            if( localFilename == null )
                throw new ArgumentNullException( "localFilename" );
            if( localFilename.Length == 0 )
                throw new ArgumentException( "The local filename cannot be empty.", "localFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            try {
                // The remote name is the file-name part of the local path, e.g.
                // "C:\out\report.txt" on Windows is stored as "report.txt"; it holds no separator,
                // so LocalToServer is not applied.
                string remoteFilename = System.IO.Path.GetFileName( localFilename );
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                StoreFileFtpCommand storeCommand = new StoreFileFtpCommand( localFilename, remoteFilename );
                AllocateFtpCommand allocateCommand = null;
                // An allocation is requested only when PreAllocateStorage is on and the local file
                // has a positive size; an empty file is stored without one.
                if( this.PreAllocateStorage && ( storeCommand.LocalFileSize > 0 ) )
                    allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );
                using( SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence(
                    typeCommand, dataCommand, allocateCommand, storeCommand ) ) {
                    DoSendFile( commandChannel, sendSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingFile );
            }
        }

        public void SendFile( string localFilename, bool append ) {
            if( localFilename == null )
                throw new ArgumentNullException( "localFilename" );
            if( localFilename.Length == 0 )
                throw new ArgumentException( "The local filename cannot be empty.", "localFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            try {
                string remoteFilename = System.IO.Path.GetFileName( localFilename );
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                BaseStoreFileFtpCommand storeCommand;
                // append selects the append command instead of store; both derive from
                // BaseStoreFileFtpCommand, so the allocation logic is shared.
                if( !append )
                    storeCommand = new StoreFileFtpCommand( localFilename, remoteFilename );
                else
                    storeCommand = new AppendFileFtpCommand( localFilename, remoteFilename );
                AllocateFtpCommand allocateCommand = null;
                if( this.PreAllocateStorage && ( storeCommand.LocalFileSize > 0 ) )
                    allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );
                using( SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence(
                    typeCommand, dataCommand, allocateCommand, storeCommand ) ) {
                    DoSendFile( commandChannel, sendSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingFile );
            }
        }

        public void SendFile( string localFilename, string remoteFilename ) {
            if( localFilename == null )
                throw new ArgumentNullException( "localFilename" );
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( localFilename.Length == 0 )
                throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            try {
                // Unlike the single-name overloads, the remote name is a caller path and goes
                // through LocalToServer.
                remoteFilename = LocalToServer( remoteFilename );
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                StoreFileFtpCommand storeCommand = new StoreFileFtpCommand( localFilename, remoteFilename );
                AllocateFtpCommand allocateCommand = null;
                if( this.PreAllocateStorage && ( storeCommand.LocalFileSize > 0 ) )
                    allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );
                using( SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence(
                    typeCommand, dataCommand, allocateCommand, storeCommand ) ) {
                    DoSendFile( commandChannel, sendSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingFile );
            }
        }

        public void SendFile( string localFilename, string remoteFilename, bool append ) {
            if( localFilename == null )
                throw new ArgumentNullException( "localFilename" );
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( localFilename.Length == 0 )
                throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            try {
                remoteFilename = LocalToServer( remoteFilename );
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                BaseStoreFileFtpCommand storeCommand;
                if( !append )
                    storeCommand = new StoreFileFtpCommand( localFilename, remoteFilename );
                else
                    storeCommand = new AppendFileFtpCommand( localFilename, remoteFilename );
                AllocateFtpCommand allocateCommand = null;
                if( this.PreAllocateStorage && ( storeCommand.LocalFileSize > 0 ) )
                    allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );
                using( SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence(
                    typeCommand, dataCommand, allocateCommand, storeCommand ) ) {
                    DoSendFile( commandChannel, sendSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingFile );
            }
        }

        public void SendFile( Stream source, string remoteFilename, bool append ) {
            if( source == null )
                throw new ArgumentNullException( "source" );
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );
            if( !source.CanRead )
                throw new ArgumentException( "The source stream must be readable.", "source" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            try {
                remoteFilename = LocalToServer( remoteFilename );
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                BaseStoreFileFtpCommand storeCommand;
                if( !append )
                    storeCommand = new StoreFileFtpCommand( source, remoteFilename );
                else
                    storeCommand = new AppendFileFtpCommand( source, remoteFilename );
                AllocateFtpCommand allocateCommand = null;
                // LocalFileSize is read from the store command built on the stream; when it is not
                // positive no allocation is sent.
                if( this.PreAllocateStorage && ( storeCommand.LocalFileSize > 0 ) )
                    allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );
                using( SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence(
                    typeCommand, dataCommand, allocateCommand, storeCommand ) ) {
                    DoSendFile( commandChannel, sendSequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingFile );
            }
        }

        public void SendFile( Stream source, string remoteFilename ) {
            SendFile( source, remoteFilename, false );
        }

        public string SendFileToUniqueName( string localFilename ) {
            if( localFilename == null )
                throw new ArgumentNullException( "localFilename" );
            if( localFilename.Length == 0 )
                throw new ArgumentException( "The localFilename cannot be empty.", "localFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            try {
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                // The server chooses the stored name; it is read from the store command after the
                // transfer and returned without separator translation.
                StoreUniqueFileFtpCommand storeCommand = new StoreUniqueFileFtpCommand( localFilename );
                AllocateFtpCommand allocateCommand = null;
                if( this.PreAllocateStorage && ( storeCommand.LocalFileSize > 0 ) )
                    allocateCommand = new AllocateFtpCommand( storeCommand.LocalFileSize );
                using( SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence(
                    typeCommand, dataCommand, allocateCommand, storeCommand ) ) {
                    DoSendFile( commandChannel, sendSequence );
                    return storeCommand.RemoteFilename;
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingFile );
            }
        }

        public string SendFileToUniqueName( Stream source ) {
            if( source == null )
                throw new ArgumentNullException( "source" );
            if( !source.CanRead )
                throw new ArgumentException( "The source stream must be readable.", "source" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            try {
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                StoreUniqueFileFtpCommand storeCommand = new StoreUniqueFileFtpCommand( source );
                // This stream overload never sends an allocation command.
                using( SendFileFtpCommandSequence sendSequence = new SendFileFtpCommandSequence(
                    typeCommand, dataCommand, null, storeCommand ) ) {
                    DoSendFile( commandChannel, sendSequence );
                    return storeCommand.RemoteFilename;
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingFile );
            }
        }

        private void DoSendMultipleFiles( FtpCommandChannel commandChannel, SendMultipleFilesFtpCommandSequence sequence ) {
            // Same pattern as DoReceiveMultipleFiles, forwarding SendingFile for each uploaded
            // file.
            sequence.FileTransferStatus += new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
            sequence.MultipleFileTransferError += new MultipleFileTransferErrorEventHandler( OnSequenceError );
            sequence.SendingFile += new TransferringFileEventHandler( OnSequenceSendingFile );
            try {
                using( sequence ) {
                    this.DoExecuteCommand( commandChannel, sequence );
                }
            }
            finally {
                sequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                sequence.MultipleFileTransferError -= new MultipleFileTransferErrorEventHandler( OnSequenceError );
                sequence.SendingFile -= new TransferringFileEventHandler( OnSequenceSendingFile );
            }
        }

        public void SendMultipleFiles( string localFileMask, bool recursive, bool recreateFolderStructure ) {
            if( localFileMask == null )
                throw new ArgumentNullException( "localFileMask" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingMultipleFiles );
            try {
                // localFileMask is only null-checked; the sequence interprets the mask and
                // receives PreAllocateStorage to decide allocation per file.
                using( SendMultipleFilesFtpCommandSequence sequence = new SendMultipleFilesFtpCommandSequence(
                    localFileMask, recursive, recreateFolderStructure, this.PreAllocateStorage, this ) ) {
                    DoSendMultipleFiles( commandChannel, sequence );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingMultipleFiles );
            }
        }

        public Stream GetDownloadStream( string remoteFilename ) {
            // Offset 0 requests the whole file and sends no restart command.
            return GetDownloadStream( remoteFilename, 0 );
        }

        /// <summary>
        /// Starts a retrieve without waiting for it and returns a wrapper around the data stream.
        /// The client stays in ReceivingFile, so any other operation fails in SetState until the
        /// caller closes the stream; OnDownloadDataStreamClosed then ends the sequence and calls
        /// ResetState.
        /// </summary>
        public Stream GetDownloadStream( string remoteFilename, long offset ) {
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );
            if( offset < 0 )
                ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The restart offset cannot be less than zero." );

            FtpCommandChannel commandChannel = SetState( FtpClientState.ReceivingFile );
            ReceiveFileFtpCommandSequence receiveSequence = null;
            bool handlersInstalled = false;
            try {
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                RestartFtpCommand restartCommand = ( offset == 0 ) ? null : new RestartFtpCommand( offset );
                RetrieveFileFtpCommand retrieveCommand = new RetrieveFileFtpCommand( LocalToServer( remoteFilename ) );
                receiveSequence = new ReceiveFileFtpCommandSequence( typeCommand, dataCommand, restartCommand, retrieveCommand );
                receiveSequence.FileTransferStatus += new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                receiveSequence.ReceivingFile += new TransferringFileEventHandler( OnSequenceReceivingFile );
                handlersInstalled = true;
                // The sequence itself is the AsyncState, which is how the close handler finds it
                // again from the IAsyncResult stored in the wrapper.
                IAsyncResult readResult = receiveSequence.BeginExecute( commandChannel, null, receiveSequence );
                // Timeout, in seconds, is passed as the wait limit for the data stream to become
                // available.
                Stream dataStream = retrieveCommand.AcquireDataStream( Timeout );
                // A null stream means the retrieve already finished; EndExecute lets any server
                // error from it propagate, and otherwise an internal exception is thrown.
                if( dataStream == null ) {
                    // the receive command is already complete, end it
                    receiveSequence.EndExecute( readResult );
                    throw new FtpInternalException( "File transfer completed without any error nor data stream." );
                }
                // readResult becomes the wrapper's user data, read back as e.UserData in
                // OnDownloadDataStreamClosed.
                NotifyStream notifyStream = new NotifyStream( dataStream, readResult );
                notifyStream.Transient = true;
                notifyStream.ClosingStream += new ClosingStreamEventHandler( OnDownloadDataStreamClosed );
                notifyStream.ReadingFromStream += new ReadingFromStreamEventHandler( OnDownloadReadingFromStream );
                notifyStream.PreventWrite();
                return notifyStream;
            }
            catch {
                // On failure the handlers are removed only if they were added, the sequence is
                // disposed and the state is reset before rethrowing, because no stream was
                // returned whose close could do it later.
                if( receiveSequence != null ) {
                    if( handlersInstalled ) {
                        receiveSequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                        receiveSequence.ReceivingFile -= new TransferringFileEventHandler( OnSequenceReceivingFile );
                    }
                    receiveSequence.Dispose();
                }
                ResetState( commandChannel, FtpClientState.ReceivingFile );
                throw;
            }
        }

        public Stream GetUploadStream( string remoteFilename ) {
            return GetUploadStream( remoteFilename, false );
        }

        /// <summary>
        /// Same flow as GetDownloadStream for a store or append; no allocation is sent, and the
        /// client stays SendingFile until the returned stream is closed and
        /// OnUploadDataStreamClosed finishes the store.
        /// </summary>
        public Stream GetUploadStream( string remoteFilename, bool append ) {
            if( remoteFilename == null )
                throw new ArgumentNullException( "remoteFilename" );
            if( remoteFilename.Length == 0 )
                throw new ArgumentException( "The remoteFilename cannot be empty.", "remoteFilename" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingFile );
            SendFileFtpCommandSequence sendSequence = null;
            bool handlersInstalled = false;
            try {
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                DataFtpCommand dataCommand = ( ( IProvideFtpCommands ) this ).GetDataCommand();
                BaseStoreFileFtpCommand storeCommand;
                if( !append )
                    storeCommand = new StoreFileFtpCommand( remoteFilename );
                else
                    storeCommand = new AppendFileFtpCommand( remoteFilename );
                sendSequence = new SendFileFtpCommandSequence( typeCommand, dataCommand, null, storeCommand );
                sendSequence.FileTransferStatus += new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                sendSequence.SendingFile += new TransferringFileEventHandler( OnSequenceSendingFile );
                handlersInstalled = true;
                IAsyncResult writeResult = sendSequence.BeginExecute( commandChannel, null, sendSequence );
                Stream dataStream = storeCommand.AcquireDataStream( Timeout );
                if( dataStream == null ) {
                    // the send command is already complete, end it
                    sendSequence.EndExecute( writeResult );
                    throw new FtpInternalException( "File transfer completed without any error nor data stream." );
                }
                NotifyStream notifyStream = new NotifyStream( dataStream, writeResult );
                notifyStream.ClosingStream += new ClosingStreamEventHandler( OnUploadDataStreamClosed );
                notifyStream.WritingToStream += new WritingToStreamEventHandler( OnUploadWritingToStream );
                notifyStream.PreventRead();
                return notifyStream;
            }
            catch {
                if( sendSequence != null ) {
                    if( handlersInstalled ) {
                        sendSequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                        sendSequence.SendingFile -= new TransferringFileEventHandler( OnSequenceSendingFile );
                    }
                    sendSequence.Dispose();
                }
                ResetState( commandChannel, FtpClientState.SendingFile );
                throw;
            }
        }

        private StringList DoGetRawExtendedFeatures( FtpCommandChannel commandChannel, FeaturesFtpCommand command ) {
            using( command ) {
                DoExecuteCommand( commandChannel, command );
                // Every call overwrites the cache, so an explicit GetRawExtendedFeatures also
                // refreshes the data that FXP and listing-method checks read.
                m_rawExtendedFeatureCache = command.Lines;
                return m_rawExtendedFeatureCache;
            }
        }

        public StringList GetRawExtendedFeatures() {
            FtpCommandChannel commandChannel = this.SetState( FtpClientState.GettingExtendedFeatures );
            try {
                using( FeaturesFtpCommand command = new FeaturesFtpCommand() ) {
                    return DoGetRawExtendedFeatures( commandChannel, command );
                }
            }
            finally {
                this.ResetState( commandChannel, FtpClientState.GettingExtendedFeatures );
            }
        }

        internal StringList GetRawExtendedFeaturesCache() {
            // Fills the cache lazily for ChangeListingMethod and FxpGetSecureClientNegotiation.
            // Any failure, including SetState refusing a busy or disconnected client, caches an
            // empty list, after which every feature lookup finds nothing and no new FEAT is sent.
            if( m_rawExtendedFeatureCache == null ) {
                try {
                    GetRawExtendedFeatures();
                }
                catch {
                    m_rawExtendedFeatureCache = new StringList();
                }
            }
            return m_rawExtendedFeatureCache;
        }


        public String SendCustomCommand( String command ) {
            if( command == null )
                throw new ArgumentNullException( "commandString" );
            if( command.Length == 0 )
                throw new ArgumentException( "The command cannot be empty.", "commandString" );

            FtpCommandChannel commandChannel = SetState( FtpClientState.SendingCustomCommand );
            try {
                // Sends the caller's command text and returns the reply message from the command
                // object.
                using( CustomFtpCommand ftpCommand = new CustomFtpCommand( command ) ) {
                    IAsyncResult commandResult = ftpCommand.BeginExecute( commandChannel, null, null );
                    OnWaitingForAsyncOperation( commandResult );
                    ftpCommand.EndExecute( commandResult );
                    return ftpCommand.ReplyMessage;
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.SendingCustomCommand );
            }
        }

        public void ClearCommandChannel() {
            FtpCommandChannel commandChannel = SetState( FtpClientState.ClearingCommandChannel );
            try {
                using( ClearCommandChannelFtpCommand command = new ClearCommandChannelFtpCommand() ) {
                    IAsyncResult commandResult = command.BeginExecute( commandChannel, null, null );
                    OnWaitingForAsyncOperation( commandResult );
                    command.EndExecute( commandResult );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ClearingCommandChannel );
            }
        }

        public void Abort() {
            // Runs without SetState so it can interrupt an operation that already holds the
            // client; it only snapshots the channel under the lock and sends ABOR on it. Nothing
            // is sent when no channel exists.
            FtpCommandChannel commandChannel = null;
            lock( m_lock ) {
                commandChannel = m_commandChannel;
            }

            if( commandChannel != null ) {
                Object state = InitStateless();
                AbortFtpCommand command = new AbortFtpCommand( m_sendTelnetInterruptSignal );
                try {
                    using( command ) {
                        IAsyncResult commandResult = command.BeginExecute( commandChannel, null, null );
                        OnWaitingForAsyncOperation( commandResult );
                        command.EndExecute( commandResult );
                    }
                }
                catch( System.Exception ) {
                    command.Dispose();
                    throw;
                }
                finally {
                    FinishStateless( state );
                }
            }
        }

        public static void FxpCopy( FtpClient sourceClient, String sourceFileName, FtpClient targetClient, String targetFileName ) {
            // Lets ValidateFxpPassiveServer pick the passive side from the two clients' passive
            // settings.
            FxpCopy( sourceClient, sourceFileName, targetClient, targetFileName, ValidateFxpPassiveServer( sourceClient, targetClient ) );
        }

        public static void FxpCopy( FtpClient sourceClient, String sourceFileName, FtpClient targetClient, String targetFileName, FxpServer passiveServer ) {
            // Uses FxpSecureClientNegotiation.Default, which takes the SSCN route and falls back
            // to CPSV only when neither server reports SSCN support.
            FxpCopy( sourceClient, sourceFileName, targetClient, targetFileName, passiveServer, FxpSecureClientNegotiation.Default );
        }

        public static void FxpCopy( FtpClient sourceClient, String sourceFileName, FtpClient targetClient, String targetFileName, FxpServer passiveServer, FxpSecureClientNegotiation sslClientNegotiation ) {
            // Copies a file between two servers: one server listens, the other connects to it, and
            // the source's retrieve and the target's store run together. Steps in order: validate,
            // optionally size the file, decide which server acts as SSL client when data is
            // Private, set up the passive then the active data channel, mark both clients busy,
            // run both commands, then reset states and undo SSCN changes.
            ValidateFxpCopyContext( sourceClient, sourceFileName, targetClient, targetFileName );

            long fileSizeHint = -1;
            bool passiveServerIsSSlClient = false;
            bool? sourceSSCNwasSetTo = null;
            bool? targetSSCNwasSetTo = null;

            // The size comes from a listing on the source, made before the source is marked busy;
            // -1 means unknown and prevents the allocation below.
            if( targetClient.PreAllocateStorage ) {
                fileSizeHint = sourceClient.FxpGetFileSize( sourceFileName );
            }

            // the currently way to secure data channel transfert is able to support only one
            // protected connection, so we must pick the passive server for this purpose.
            if( sourceClient.DataChannelProtection == DataChannelProtection.Private ) {
                if( sslClientNegotiation == FxpSecureClientNegotiation.UseCPSVOnly ) {
                    // Use the old style : the passive server act as SSL client by using CPSV command** 
                    // ** CPSV define that the passive server act as an SSL server listening for data channel incomming connection,
                    //   but it uses a trick by making the passive point initiate the connection, thus making it an SSL client.
                    //   Do to so, it listen and then context switch to a connected socket using same port.

                    passiveServerIsSSlClient = true;
                }
                else {
                    // If the server supports SSCN, we can ask them to be SSl clients.
                    // It is faster and can support 2 protected connection (the CPSV cmd do NOT)

                    bool? sourceCurrentSSCN = sourceClient.FxpGetSecureClientNegotiation();
                    // Each call reads the cached FEAT reply of its client and, when SSCN is
                    // advertised, sends an SSCN query.
                    bool? targetCurrentSSCN = targetClient.FxpGetSecureClientNegotiation();

                    ComputeSSNCConfiguration( sslClientNegotiation, sourceCurrentSSCN, targetCurrentSSCN, out sourceSSCNwasSetTo, out targetSSCNwasSetTo, out passiveServerIsSSlClient );

                    // Only the values ComputeSSNCConfiguration marks as needing a change are sent,
                    // and they are kept so the finally block can revert them.
                    if( sourceSSCNwasSetTo.HasValue ) {
                        sourceClient.SetSecuredClientNegotiation( sourceSSCNwasSetTo.Value );
                    }

                    if( targetSSCNwasSetTo.HasValue ) {
                        targetClient.SetSecuredClientNegotiation( targetSSCNwasSetTo.Value );
                    }
                }
            }

            // Any value other than FxpServer.Target makes the source the passive side.
            bool sourceIsPassive = ( passiveServer != FxpServer.Target );

            // The passive side is set up first because its reply supplies the endpoint string the
            // active side's PORT must carry.
            if( sourceIsPassive ) {
                String sourceServerEndpointString = sourceClient.FxpSetupPassiveDataChannel( passiveServerIsSSlClient );
                targetClient.FxpSetupActiveDataChannel( sourceServerEndpointString );
            }
            else { // target is passive
                String targetServerEndpointString = targetClient.FxpSetupPassiveDataChannel( passiveServerIsSSlClient );
                sourceClient.FxpSetupActiveDataChannel( targetServerEndpointString );
            }

            // Both clients are marked busy only after the setup steps, each of which takes and
            // releases its own state.
            FtpCommandChannel sourceCommandChannel = sourceClient.SetState( FtpClientState.FxpSendingFile );
            FtpCommandChannel targetCommandChannel = targetClient.SetState( FtpClientState.FxpReceivingFile );

            sourceFileName = sourceClient.LocalToServer( sourceFileName );
            targetFileName = targetClient.LocalToServer( targetFileName );

            BaseFtpCommand sourceCommand = new FxpRetrieveFileFtpCommand( sourceFileName );
            BaseFtpCommand targetCommand = new FxpStoreFileFtpCommand( targetFileName );

            // With PreAllocateStorage on the target and a positive size, the target runs
            // allocation then store as one sequence; e.g. a listed size of 5000 sends an
            // allocation of 5000 first.
            if( targetClient.PreAllocateStorage && ( fileSizeHint > 0 ) ) {
                targetCommand = new FtpCommandSequence( new BaseFtpCommand[]
                        { new AllocateFtpCommand( fileSizeHint ),
                          targetCommand  } );
            }

            try {
                using( sourceCommand )
                using( targetCommand ) {
                    // ExecuteFxpCommands always takes the passive party first, so the argument
                    // order flips with the passive side.
                    if( sourceIsPassive ) {
                        ExecuteFxpCommands( sourceClient, sourceCommandChannel, sourceCommand,
                            targetClient, targetCommandChannel, targetCommand );
                    }
                    else { // target is passive
                        ExecuteFxpCommands( targetClient, targetCommandChannel, targetCommand,
                            sourceClient, sourceCommandChannel, sourceCommand );
                    }
                }
            }
            finally {
                // Both states are reset even on failure, and the SSCN restores are chained with
                // try/finally so the target's is attempted even if the source's throws.
                sourceClient.ResetState( sourceCommandChannel, FtpClientState.FxpSendingFile );
                targetClient.ResetState( targetCommandChannel, FtpClientState.FxpReceivingFile );

                try {
                    sourceClient.FxpRestoreSecureClientNegotiation( sourceSSCNwasSetTo );
                }
                finally {
                    targetClient.FxpRestoreSecureClientNegotiation( targetSSCNwasSetTo );
                }
            }
        }

        /// <summary>
        /// Chooses which server acts as SSL client on the FXP data connection from each server's
        /// current SSCN mode, null meaning SSCN is not advertised. The set outputs say which SSCN
        /// value to send to each side, null meaning leave it unchanged.
        /// </summary>
        internal static void ComputeSSNCConfiguration( FxpSecureClientNegotiation sslClientNegotiation, bool? sourceCurrentSSCN, bool? targetCurrentSSCN, out bool? sourceSetSSCN, out bool? targetSetSSCN, out bool passiveServerIsSSlClient ) {

            sourceSetSSCN = null;
            targetSetSSCN = null;
            // Combinations where exactly one side is already on, e.g. (true, false) or (null,
            // true), fall through every branch and keep these defaults.
            passiveServerIsSSlClient = false;

            // Source off and target not on turns SSCN on at the source, e.g. (false, false) or
            // (false, null) gives sourceSetSSCN = true.
            if( ( sourceCurrentSSCN == false ) && ( targetCurrentSSCN != true ) ) {
                sourceSetSSCN = true;
            }
            else if( ( targetCurrentSSCN == false ) && ( sourceCurrentSSCN == null ) ) {
                // Target off with a source that lacks SSCN turns it on at the target, e.g. (null,
                // false) gives targetSetSSCN = true.
                targetSetSSCN = true;
            }
            else if( ( sourceCurrentSSCN == true ) && ( targetCurrentSSCN == true ) ) {
                // Both on would make both servers act as SSL client, so the target is turned off.
                targetSetSSCN = false;
            }

            // Servers are not FXP compliant or do NOT detect using FEAT
            else if( ( sourceCurrentSSCN == null ) && ( targetCurrentSSCN == null ) ) {
                // With neither server supporting SSCN, UseSSCNOnly cannot proceed; other modes
                // make the passive server the SSL client through the CPSV route.
                if( sslClientNegotiation == FxpSecureClientNegotiation.UseSSCNOnly ) {
                    throw new InvalidOperationException( "Neiter source and target server support SSCN command. "
                        + "Try using FxpSecureClientNegotiation.UseCPSVOnly." );
                }
                else {
                    passiveServerIsSSlClient = true;
                }
            }
        }
        /// <summary>
        /// Undoes a change by sending the opposite of the value that was set; this restores the
        /// earlier mode because ComputeSSNCConfiguration only sets a value opposite to the current
        /// one. null means nothing was changed.
        /// </summary>
        private void FxpRestoreSecureClientNegotiation( bool? wasSetTo ) {
            if( wasSetTo.HasValue ) {
                SetSecuredClientNegotiation( !wasSetTo.Value );
            }
        }

        /// <summary>
        /// Returns null when the cached FEAT reply has no SSCN line, so no SSCN query is sent to a
        /// server that does not advertise it; otherwise queries the current mode.
        /// </summary>
        private bool? FxpGetSecureClientNegotiation() {
            StringList rawFeatureLines = GetRawExtendedFeaturesCache();

            String feature = FeaturesFtpCommand.ExtractFeatureInfo( rawFeatureLines, "SSCN" );

            if( feature == null ) {
                return null;
            }
            return GetSecuredClientNegotiation();
        }

        private long FxpGetFileSize( string fileName ) {
            // Lists the exact file name on the source and requires exactly one entry: none throws
            // FtpException and several throw an internal exception.
            FtpItemInfoList list = GetFolderContents( fileName );
            if( list.Count == 0 ) {
                throw new FtpException( "Source file not found" );
            }
            if( list.Count > 1 ) {
                throw new FtpInternalException( "Unexpected GetFolderContent request result. Only one file is expected" );
            }
            return list[ 0 ].Size;
        }

        private string FxpSetupPassiveDataChannel( bool setAsSSLClient ) {
            // Runs the listening sequence under the SendingCustomCommand state and returns the
            // endpoint text the sequence obtained, for the other server's PORT.
            FtpCommandChannel commandChannel = this.SetState( FtpClientState.SendingCustomCommand );
            try {
                using( FxpListenFtpCommandSequence passiveSequence = new FxpListenFtpCommandSequence( this, setAsSSLClient ) ) {
                    this.DoExecuteCommand( commandChannel, passiveSequence );
                    return passiveSequence.ServerEndpointString;
                }
            }
            finally {
                this.ResetState( commandChannel, FtpClientState.SendingCustomCommand );
            }
        }

        private void FxpSetupActiveDataChannel( String serverEndpointString ) {
            FtpCommandChannel commandChannel = this.SetState( FtpClientState.SendingCustomCommand );
            try {
                // The TYPE command from GetTypeCommand and a PORT carrying the passive server's
                // endpoint run as one sequence.
                TypeFtpCommand typeCommand = ( ( IProvideFtpCommands ) this ).GetTypeCommand( false );
                FxpPortFtpCommand fxpPortCommand = new FxpPortFtpCommand( serverEndpointString );
                using( FtpCommandSequence sequence = new FtpCommandSequence( new BaseFtpCommand[] { typeCommand, fxpPortCommand } ) ) {
                    this.DoExecuteCommand( commandChannel, sequence );
                }
            }
            finally {
                this.ResetState( commandChannel, FtpClientState.SendingCustomCommand );
            }
        }



        private static void ExecuteFxpCommands( FtpClient passiveClient, FtpCommandChannel passiveChannel, BaseFtpCommand passiveCommand,
            FtpClient activeClient, FtpCommandChannel activeChannel, BaseFtpCommand activeCommand ) {
            // Both commands are started before either is waited on, since each server's transfer
            // depends on the other. With a synchronizing object on either client, messages are
            // pumped while waiting. Both outcomes are collected: two failures become an
            // AggregateException with the active one first, one failure is rethrown alone.
            bool useSyncObject = ( ( passiveClient.m_synchronizingObject != null )
                || ( activeClient.m_synchronizingObject != null ) );

            IAsyncResult passiveResult = passiveCommand.BeginExecute( passiveChannel, null, null );
            IAsyncResult activeResult = activeCommand.BeginExecute( activeChannel, null, null );

            Exception activeException = null;
            Exception passiveException = null;

            if( useSyncObject ) {
                // wait for the active channel to be established
                WaitForAsyncOperation( activeResult );
            }

            try {
                activeCommand.EndExecute( activeResult );
            }
            catch( Exception exception ) {
                activeException = exception;
            }

            if( useSyncObject ) {
                WaitForAsyncOperation( passiveResult );
            }

            try {
                passiveCommand.EndExecute( passiveResult );
            }
            catch( Exception exception ) {
                passiveException = exception;
            }

            if( ( activeException != null ) && ( passiveException != null ) ) {
                throw new AggregateException( new Exception[] { activeException, passiveException } );
            }
            if( ( activeException != null ) && ( passiveException == null ) ) {
                throw activeException;
            }
            if( ( activeException == null ) && ( passiveException != null ) ) {
                throw passiveException;
            }
        }

        internal static Exception CreateFxpCopyContextException( DataChannelProtection sourceDataChannelProtection, DataChannelProtection targetDataChannelProtection, RepresentationType sourceRepresentationType, RepresentationType targetRepresentationType, TransferMode sourceTransferMode, TransferMode targetTransferMode ) {
            // Compares the settings that must match for FXP. A DataChannelProtection mismatch
            // throws from here directly, while a RepresentationType or TransferMode mismatch is
            // returned for the caller to throw; null means all three match.
            if( sourceDataChannelProtection != targetDataChannelProtection )
                throw new ArgumentException( "For a FXP transfer, both clients must use the same value for the DataChannelProtection property." );

            if( sourceRepresentationType != targetRepresentationType )
                return new ArgumentException( "For a FXP transfer, both clients must use the same value for the RepresentationType property." );

            if( sourceTransferMode != targetTransferMode )
                return new ArgumentException( "For a FXP transfer, both clients must use the same value for the TransferMode property." );

            return null;
        }
        internal static FxpServer ValidateFxpPassiveServer( FtpClient sourceClient, FtpClient targetClient ) {
            FxpServer passiveServer;

            // Priority order: source FxpPassiveTransfer, target FxpPassiveTransfer, source
            // PassiveTransfer, target PassiveTransfer. With the default values the source is
            // chosen; only when all four are false does it throw.
            if( sourceClient.FxpPassiveTransfer )
                passiveServer = FxpServer.Source;
            else if( targetClient.FxpPassiveTransfer )
                passiveServer = FxpServer.Target;
            else if( sourceClient.PassiveTransfer )
                passiveServer = FxpServer.Source;
            else if( targetClient.PassiveTransfer )
                passiveServer = FxpServer.Target;
            else
                throw new ArgumentException( "For a FXP transfer, either source or target client must be in passive transfert mode" );

            return passiveServer;
        }

        internal static void ValidateFxpCopyContext( FtpClient sourceClient, String sourceFileName, FtpClient targetClient, String targetFileName ) {
            // Null and empty arguments are checked before the settings comparison, so they raise
            // argument exceptions naming the parameter.
            if( sourceClient == null )
                throw new ArgumentNullException( "sourceClient" );

            if( targetClient == null )
                throw new ArgumentNullException( "targetClient" );

            if( sourceFileName == null )
                throw new ArgumentNullException( "sourceFileName" );

            if( targetFileName == null )
                throw new ArgumentNullException( "targetFileName" );

            if( sourceFileName.Length == 0 )
                throw new ArgumentException( "The source filename cannot be empty.", "sourceFileName" );

            if( targetFileName.Length == 0 )
                throw new ArgumentException( "The destination filename cannot be empty.", "targetFileName" );

            Exception exception = CreateFxpCopyContextException( sourceClient.DataChannelProtection, targetClient.DataChannelProtection,
                    sourceClient.RepresentationType, targetClient.RepresentationType,
                    sourceClient.TransferMode, targetClient.TransferMode );

            if( exception != null )
                throw exception;
        }

        /// <summary>
        /// Switches how folder listings are requested and parsed. Requesting the method already in
        /// effect returns without contacting the server. Automatic and MachineFormat read the MLST
        /// line of the cached FEAT reply; Standard needs no server exchange.
        /// </summary>
        public void ChangeListingMethod( ListingMethod listingMethod ) {
            if( !Enum.IsDefined( typeof( ListingMethod ), listingMethod ) ) {
                throw new ArgumentException( "Invalid listing method specified", "listingMethod" );
            }

            if ( this.ListingMethod == listingMethod)
                return;


            if ( ( listingMethod == ListingMethod.Automatic )
              || ( listingMethod == ListingMethod.MachineFormat ) ) {
                StringList rawFeatureLines = GetRawExtendedFeaturesCache();

                String supportedListingFormat = FeaturesFtpCommand.ExtractFeatureInfo( rawFeatureLines, "MLST" );

                if( listingMethod == ListingMethod.Automatic ) {
                    // Automatic becomes MachineFormat only when the MLST facts include type, size
                    // and modify; otherwise Standard, including when the server sends no MLST
                    // feature.
                    listingMethod = ( ShouldUseMachineListing( supportedListingFormat ) ) ?
                        ListingMethod.MachineFormat : ListingMethod.Standard;

                }

                // An explicit MachineFormat request is accepted even without an MLST line, because
                // ShouldConfigureMachineListingFacts returns false for null; the facts are
                // configured only when it returns true.
                if( ( listingMethod == ListingMethod.MachineFormat )
                    && ( ShouldConfigureMachineListingFacts( supportedListingFormat ) ) ) {

                    SetMachineListingOptions();
                }
            }

            // Assigned last, so if configuring the facts throws, the previous method stays in
            // effect.
            this.ListingMethod = listingMethod;
        }

        private void SetMachineListingOptions() {

            // Runs the set-facts command in its own SetState and ResetState pair, so the client
            // must be idle.
            FtpCommandChannel commandChannel = this.SetState( FtpClientState.SetMachineListingFacts );
            try {
                using( SetMachineListingFactsCommand command = new SetMachineListingFactsCommand( ) ) {
                    DoExecuteCommand( commandChannel, command );
                }
            }
            finally {
                this.ResetState( commandChannel, FtpClientState.SetMachineListingFacts );
            }
        }

        internal bool ShouldConfigureMachineListingFacts( String supportedFacts ) {
            // A null feature line means nothing to configure. The type fact is required and its
            // absence throws.
            if( supportedFacts == null )
                return false;

            bool typeFactFound, typeFactIsConfigurable;
            FtpMachineListingParser.ExtractFactInfo( supportedFacts, FtpMachineListingParser.Type, out typeFactFound, out typeFactIsConfigurable );
            bool sizeFactFound, sizeFactIsConfigurable;
            FtpMachineListingParser.ExtractFactInfo( supportedFacts, FtpMachineListingParser.Size, out sizeFactFound, out sizeFactIsConfigurable );
            bool modifyFactFound, modifyFactIsConfigurable;
            FtpMachineListingParser.ExtractFactInfo( supportedFacts, FtpMachineListingParser.Modify, out modifyFactFound, out modifyFactIsConfigurable );
            bool createFactFound, createFactIsConfigurable;
            FtpMachineListingParser.ExtractFactInfo( supportedFacts, FtpMachineListingParser.Create, out createFactFound, out createFactIsConfigurable );

            if( !typeFactFound ) {
                throw new InvalidOperationException( "To use machine listing method, MLSD command must at least support the '" + FtpMachineListingParser.Type
                    + "' fact" );
            }

            // Returns true as soon as type, or any of size, modify or create that is present, is
            // reported as not configurable; e.g. type configurable plus size present and not
            // configurable returns true, while all present facts configurable returns false.
            if( !typeFactIsConfigurable )
                return true;

            if( sizeFactFound && !sizeFactIsConfigurable )
                return true;

            if( modifyFactFound && !modifyFactIsConfigurable )
                return true;

            return ( createFactFound && !createFactIsConfigurable );
        }


        /// <summary>
        /// True only when the type, size and modify facts are all present; the create fact is not
        /// required and configurability is ignored.
        /// </summary>
        internal bool ShouldUseMachineListing( String supportedFacts ) {
            if( supportedFacts == null )
                return false;

            bool typeFactFound, typeFactIsConfigurable;
            FtpMachineListingParser.ExtractFactInfo( supportedFacts, FtpMachineListingParser.Type, out typeFactFound, out typeFactIsConfigurable );
            bool sizeFactFound, sizeFactIsConfigurable;
            FtpMachineListingParser.ExtractFactInfo( supportedFacts, FtpMachineListingParser.Size, out sizeFactFound, out sizeFactIsConfigurable );
            bool modifyFactFound, modifyFactIsConfigurable;
            FtpMachineListingParser.ExtractFactInfo( supportedFacts, FtpMachineListingParser.Modify, out modifyFactFound, out modifyFactIsConfigurable );

            if( typeFactFound
                && sizeFactFound
                && modifyFactFound ) {
                return true;
            }

            return false;
        }


        public event ParsingListingLineEventHandler ParsingListingLine {
            add {
                m_parsingListingLineDelegate += value;
            }
            remove {
                m_parsingListingLineDelegate -= value;
            }
        }
        internal virtual void FireParsingListingLine( ParsingListingLineEventArgs e ) {
            // Copies the delegate to a local first so a handler removed on another thread between
            // the null check and the call cannot cause a null invocation. When UseSyncObject is
            // true the handlers run through ISynchronizeInvoke.Invoke, which blocks until the
            // target thread has run them; otherwise they run on the calling thread.
            ParsingListingLineEventHandler callbacks = m_parsingListingLineDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        public event CommandSentEventHandler CommandSent {
            add {
                m_commandSentDelegate += value;
            }
            remove {
                m_commandSentDelegate -= value;
            }
        }
        internal virtual void FireCommandSent( CommandSentEventArgs e ) {
            // Raised for each command the channel reports through OnCommandSent; the sender
            // handlers see is this client.
            CommandSentEventHandler callbacks = m_commandSentDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        public event ReplyReceivedEventHandler ReplyReceived {
            add {
                m_replyReceivedDelegate += value;
            }
            remove {
                m_replyReceivedDelegate -= value;
            }
        }
        internal virtual void FireReplyReceived( ReplyReceivedEventArgs e ) {
            // Raised for each reply the channel reports through OnReplyReceived.
            ReplyReceivedEventHandler callbacks = m_replyReceivedDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        public event EventHandler Disconnected {
            add {
                m_disconnectedDelegate += value;
            }
            remove {
                m_disconnectedDelegate -= value;
            }
        }
        internal virtual void FireDisconnected() {
            // Raised by OnDisconnected after ForceState, so when the channel was current handlers
            // already see State as NotConnected.
            EventHandler callbacks = m_disconnectedDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, EventArgs.Empty } );
                }
                else {
                    callbacks( this, EventArgs.Empty );
                }
            }
        }

        public event FileTransferStatusEventHandler FileTransferStatus {
            add {
                m_fileTransferStatusDelegate += value;
            }
            remove {
                m_fileTransferStatusDelegate -= value;
            }
        }
        internal virtual void FireFileTransferStatus( FileTransferStatusEventArgs e ) {
            // The sender passed to handlers is this client, not the sequence that reported the
            // progress.
            FileTransferStatusEventHandler callbacks = m_fileTransferStatusDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        public event TransferringFileEventHandler SendingFile {
            add {
                m_sendingFileDelegate += value;
            }
            remove {
                m_sendingFileDelegate -= value;
            }
        }
        internal virtual void FireSendingFile( TransferringFileEventArgs e ) {
            // Forwarded from the send sequences through OnSequenceSendingFile.
            TransferringFileEventHandler callbacks = m_sendingFileDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        public event TransferringFileEventHandler ReceivingFile {
            add {
                m_receivingFileDelegate += value;
            }
            remove {
                m_receivingFileDelegate -= value;
            }
        }
        internal virtual void FireReceivingFile( TransferringFileEventArgs e ) {
            // Forwarded from the receive sequences through OnSequenceReceivingFile.
            TransferringFileEventHandler callbacks = m_receivingFileDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        public event EventHandler StateChanged {
            add {
                m_stateChangedDelegate += value;
            }
            remove {
                m_stateChangedDelegate -= value;
            }
        }
        internal virtual void FireStateChanged() {
            // Carries no old or new state; handlers read State, which is already updated when this
            // runs.
            EventHandler callbacks = m_stateChangedDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, EventArgs.Empty } );
                }
                else {
                    callbacks( this, EventArgs.Empty );
                }
            }
        }

        public event MultipleFileTransferErrorEventHandler MultipleFileTransferError {
            add {
                m_multipleFileTransferErrorDelegate += value;
            }
            remove {
                m_multipleFileTransferErrorDelegate -= value;
            }
        }
        internal virtual void FireMultipleFileTransferError( MultipleFileTransferErrorEventArgs e ) {
            // Forwarded from the multiple-file sequences through OnSequenceError.
            MultipleFileTransferErrorEventHandler callbacks = m_multipleFileTransferErrorDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        internal virtual void OnWaitingForAsyncOperation( IAsyncResult result ) {
            // Only with a synchronizing object does the caller spin here; otherwise the EndExecute
            // that follows waits on its own.
            if( m_synchronizingObject != null )
                WaitForAsyncOperation( result );
        }

        internal static void WaitForAsyncOperation( IAsyncResult result ) {
            // Polls IsCompleted, calling Application.DoEvents and sleeping 1 ms each pass, so a UI
            // thread keeps processing messages. A handler run by DoEvents that starts another
            // operation on the same client meets a busy state and throws from SetState.
            while( !result.IsCompleted ) {
                Application.DoEvents();
                System.Threading.Thread.Sleep( 1 );
            }
        }

        public event CertificateRequiredEventHandler CertificateRequired {
            add {
                m_certificateRequiredDelegate += value;
            }
            remove {
                m_certificateRequiredDelegate -= value;
            }
        }
        internal virtual void FireCertificateRequired( CertificateRequiredEventArgs e ) {
            // Both paths are synchronous, so the raise coming from the channel does not continue
            // until the handlers have run and seen e.
            CertificateRequiredEventHandler callbacks = m_certificateRequiredDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        public event CertificateReceivedEventHandler CertificateReceived {
            add {
                m_certificateReceivedDelegate += value;
            }
            remove {
                m_certificateReceivedDelegate -= value;
            }
        }
        internal virtual void FireCertificateReceived( CertificateReceivedEventArgs e ) {
            CertificateReceivedEventHandler callbacks = m_certificateReceivedDelegate;
            if( callbacks != null ) {
                if( this.UseSyncObject() ) {
                    m_synchronizingObject.Invoke( callbacks, new Object[] { this, e } );
                }
                else {
                    callbacks( this, e );
                }
            }
        }

        internal FtpCommandChannel CommandChannel {
            get {
                FtpCommandChannel commandChannel;

                lock( m_lock ) {
                    // Snapshot of the current channel taken under m_lock; the returned channel can
                    // be released afterwards.
                    commandChannel = m_commandChannel;
                }

                return commandChannel;
            }
        }

        internal FtpEngine Engine {
            get {
                return m_engine;
            }
        }

        internal void ChangeProtectedBufferSize( ProtectedBufferSizeFtpCommand protectedBufferSizeCommand ) {
            // Sends PBSZ as its own busy operation; the secure Connect overloads call it after the
            // client reaches Connected.
            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingProtectedBufferSize );
            try {
                using( ProtectedBufferSizeFtpCommand command = new ProtectedBufferSizeFtpCommand() ) {
                    IAsyncResult commandResult = command.BeginExecute( commandChannel, null, null );
                    OnWaitingForAsyncOperation( commandResult );
                    command.EndExecute( commandResult );
                }
            }
            finally {
                ResetState( commandChannel, FtpClientState.ChangingProtectedBufferSize );
            }
        }

        private bool DoSecuredClientNegotiation( FtpCommandChannel commandChannel, bool? setAsClient ) {
            // A null setAsClient queries the server's current SSCN mode, true or false sets it;
            // the result is the mode the command reports.
            bool isSslClient = false;

            using( SecuredClientNegotiationCommand command = new SecuredClientNegotiationCommand( setAsClient ) ) {
                DoExecuteCommand( commandChannel, command );
                isSslClient = command.IsSSLClient.Value;
            }

            return isSslClient;
        }

        internal void SetSecuredClientNegotiation( bool isClient ) {
            // The SSCN change runs under the ChangingProtectedBufferSize state, so the client must
            // be idle.
            FtpCommandChannel commandChannel = SetState( FtpClientState.ChangingProtectedBufferSize );
            try {
                this.DoSecuredClientNegotiation( commandChannel, isClient );
            }
            finally {
                this.ResetState( commandChannel, FtpClientState.ChangingProtectedBufferSize );
            }
        }

        internal bool GetSecuredClientNegotiation() {
            // Used by FxpGetSecureClientNegotiation only after FEAT has shown SSCN support.
            FtpCommandChannel commandChannel = SetState( FtpClientState.GettingSecuredClientNegotiation );
            try {
                return this.DoSecuredClientNegotiation( commandChannel, null );
            }
            finally {
                this.ResetState( commandChannel, FtpClientState.GettingSecuredClientNegotiation );
            }
        }

        // utility methods
        private bool UseSyncObject() {
            // InvokeRequired is false on the synchronizing object's own thread, so events raised
            // there run directly.
            return ( ( m_synchronizingObject != null ) && m_synchronizingObject.InvokeRequired );
        }

        // events installed on data stream
        internal void OnDownloadReadingFromStream( object sender, DataNotifyStreamArgs args ) {
            // Each read through the download wrapper gives KeepAlive a chance to ping the command
            // channel; its exceptions are ignored so the read itself is not interrupted.
            try {
                KeepAlive();
            }
            catch( System.Exception ) {
            }
        }

        internal void OnDownloadDataStreamClosed( object sender, NotifyStreamArgs e ) {
            // Runs when the caller closes the stream from GetDownloadStream. It detaches its
            // handlers, hands the inner stream back to the retrieve command and disposes it, ends
            // the sequence, then removes the sequence handlers and resets ReceivingFile so the
            // client becomes usable again. Reply and other errors are swallowed; only
            // FtpTimeoutException reaches the closer.
            try {
                IAsyncResult commandResult = e.UserData as IAsyncResult;
                NotifyStream notifyStream = sender as NotifyStream;
                notifyStream.ClosingStream -= new ClosingStreamEventHandler( OnDownloadDataStreamClosed );
                notifyStream.ReadingFromStream -= new ReadingFromStreamEventHandler( OnDownloadReadingFromStream );

                // The sequence recovered from AsyncState is disposed by this using after the state
                // reset in the inner finally.
                using( ReceiveFileFtpCommandSequence sequence = commandResult.AsyncState as ReceiveFileFtpCommandSequence ) {
                    try {
                        using( Stream dataStream = notifyStream.InnerStream ) {
                            sequence.RetrieveCommand.ReleaseDataStream( dataStream );
                        }
                        sequence.EndExecute( commandResult );
                    }
                    finally {
                        sequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                        sequence.ReceivingFile -= new TransferringFileEventHandler( OnSequenceReceivingFile );
                        // sequence.CommandChannel is the channel the transfer ran on; if the
                        // connection changed meanwhile, ResetState ignores the call.
                        ResetState( sequence.CommandChannel, FtpClientState.ReceivingFile );
                    }
                }
            }
            catch( FtpReplyException ) {
            }
            catch( FtpTimeoutException ) {
                throw; // the stream was not disposed of, rethrow it
            }
            catch( System.Exception ) {
            }
        }

        internal void OnUploadWritingToStream( object sender, DataNotifyStreamArgs args ) {
            try {
                // Same keep-alive hook as for downloads, run on each write to the upload wrapper.
                KeepAlive();
            }
            catch( System.Exception ) {
            }
        }

        internal void OnUploadDataStreamClosed( object sender, NotifyStreamArgs e ) {
            // Same steps as the download close handler for a store, except the inner stream is
            // handed to the store command without being disposed here.
            try {
                IAsyncResult commandResult = e.UserData as IAsyncResult;
                NotifyStream notifyStream = sender as NotifyStream;
                notifyStream.ClosingStream -= new ClosingStreamEventHandler( OnUploadDataStreamClosed );
                notifyStream.WritingToStream -= new WritingToStreamEventHandler( OnUploadWritingToStream );

                using( SendFileFtpCommandSequence sequence = commandResult.AsyncState as SendFileFtpCommandSequence ) {
                    try {
                        sequence.StoreCommand.ReleaseDataStream( notifyStream.InnerStream );
                        sequence.EndExecute( commandResult );
                    }
                    finally {
                        sequence.FileTransferStatus -= new FileTransferStatusEventHandler( OnSequenceFileTransferStatus );
                        sequence.SendingFile -= new TransferringFileEventHandler( OnSequenceSendingFile );
                        // Returns SendingFile to Connected on the channel the store ran on, making
                        // the client usable again.
                        ResetState( sequence.CommandChannel, FtpClientState.SendingFile );
                    }
                }
            }
            catch( FtpReplyException ) {
            }
            catch( FtpTimeoutException ) {
                throw; // the stream was not disposed of, rethrow it
            }
            catch( System.Exception ) {
            }
        }

        private void OnCommandSent( object sender, CommandSentEventArgs e ) {
            FireCommandSent( e );
        }

        private void OnReplyReceived( object sender, ReplyReceivedEventArgs e ) {
            FireReplyReceived( e );
        }

        private void OnDisconnected( object sender, EventArgs e ) {
            // sender is the channel that disconnected; ForceState ignores it when it is not the
            // current channel, but Disconnected is raised either way.
            ForceState( sender as FtpCommandChannel, FtpClientState.NotConnected );

            FireDisconnected();
        }

        private void OnParsingListingLine( object sender, ParsingListingLineEventArgs e ) {
            FireParsingListingLine( e );
        }

        private void OnStateChanged( FtpClientState previousState, FtpClientState newState ) {
            // The previous and new states are not forwarded; StateChanged carries EventArgs.Empty.
            FireStateChanged();
        }

        internal void OnCertificateReceived( object sender, CertificateReceivedEventArgs e ) {
            FireCertificateReceived( e );
        }

        internal void OnCertificateRequired( object sender, CertificateRequiredEventArgs e ) {
            FireCertificateRequired( e );
        }

        internal void OnSequenceReceivingFile( object sender, TransferringFileEventArgs e ) {
            FireReceivingFile( e );
        }

        internal void OnSequenceSendingFile( object sender, TransferringFileEventArgs e ) {
            FireSendingFile( e );
        }

        internal void OnSequenceFileTransferStatus( object sender, FileTransferStatusEventArgs e ) {
            FireFileTransferStatus( e );
        }

        internal void OnSequenceError( object sender, MultipleFileTransferErrorEventArgs e ) {
            FireMultipleFileTransferError( e );
        }

        // explicit interface implementation
        ListingMethod IProvideFtpCommands.ListingMethod {
            get {
                return this.ListingMethod;
            }
        }

        TypeFtpCommand IProvideFtpCommands.GetTypeCommand( bool forceAscii ) {
            // forceAscii yields an ASCII TYPE regardless of settings; otherwise SendTypeCommand
            // chooses between the configured RepresentationType and null. Every call in this class
            // passes false.
            if( forceAscii ) {
                return new TypeFtpCommand( RepresentationType.Ascii );
            }
            else if( this.SendTypeCommand ) {
                return new TypeFtpCommand( this.RepresentationType );
            }
            else {
                return null;
            }
        }

        DataFtpCommand IProvideFtpCommands.GetDataCommand() {
            // PassiveTransfer picks the passive or the port command; both receive
            // LocalDataAddress.
            if( this.PassiveTransfer ) {
                return new PassiveFtpCommand( this.LocalDataAddress );
            }
            else {
                return new PortFtpCommand( this.LocalDataAddress );
            }
        }

        // private methods
        private FtpCommandChannel GetSafeCommandChannel() {
            // Creates the channel once and wires its events to the client. SetState calls this
            // while holding m_lock, and the nested lock re-enters on the same thread.
            FtpCommandChannel commandChannel;

            lock( m_lock ) {
                if( m_commandChannel == null ) {
                    // no new command channel could have been created between monitor enter and exit
                    this.m_commandChannel = m_engine.CreateCommandChannel();
                    this.m_commandChannel.CommandSent += new CommandSentEventHandler( OnCommandSent );
                    this.m_commandChannel.ReplyReceived += new ReplyReceivedEventHandler( OnReplyReceived );
                    this.m_commandChannel.Disconnected += new EventHandler( OnDisconnected );
                    this.m_commandChannel.CertificateReceived += new CertificateReceivedEventHandler( OnCertificateReceived );
                    this.m_commandChannel.CertificateRequired += new CertificateRequiredEventHandler( OnCertificateRequired );
                    // The parsers' line event is wired together with the channel and unwired in
                    // ReleaseCommandChannel, so listing-line events are forwarded only while a
                    // channel exists.
                    this.m_parsers.ParsingListingLine += new ParsingListingLineEventHandler( OnParsingListingLine );
                }

                commandChannel = this.m_commandChannel;
            }

            return commandChannel;
        }

        /// <summary>
        /// Unwires exactly the handlers GetSafeCommandChannel added and forgets the channel, so the
        /// next Connect creates a new one. Called by ResetState after Disconnecting and by
        /// ForceState.
        /// </summary>
        private void ReleaseCommandChannel() {
            lock( m_lock ) {
                if( this.m_commandChannel != null ) {
                    this.m_commandChannel.CommandSent -= new CommandSentEventHandler( OnCommandSent );
                    this.m_commandChannel.ReplyReceived -= new ReplyReceivedEventHandler( OnReplyReceived );
                    this.m_commandChannel.Disconnected -= new EventHandler( OnDisconnected );
                    this.m_commandChannel.CertificateReceived -= new CertificateReceivedEventHandler( OnCertificateReceived );
                    this.m_commandChannel.CertificateRequired -= new CertificateRequiredEventHandler( OnCertificateRequired );
                    this.m_parsers.ParsingListingLine -= new ParsingListingLineEventHandler( OnParsingListingLine );
                    this.m_commandChannel = null;
                }
            }
        }

        // FtpClient private fields
        private static int m_dataTransferBufferSize = 8192;

        /// <summary>
        /// False by default, so no allocation commands are sent unless enabled.
        /// </summary>
        private bool m_preAllocateStorage;
        private bool m_passiveTransfer = true;
        /// <summary>
        /// Defaults to true, which makes ValidateFxpPassiveServer choose the source.
        /// </summary>
        private bool m_fxpPassiveTransfer = true;
        private RepresentationType m_representationType = RepresentationType.Binary;
        /// <summary>
        /// Guarded by m_lock together with m_commandChannel; written only by SetState, ResetState
        /// and ForceState.
        /// </summary>
        private FtpClientState m_state;
        private ProxyClient m_proxy;
        /// <summary>
        /// Written by ChangeTransferMode only after the server accepts the mode.
        /// </summary>
        internal TransferMode m_transferMode;
        private FtpListingParserList m_parsers = new FtpListingParserList();
        private bool m_sendTypeCommand = true;
        private ISynchronizeInvoke m_synchronizingObject;
        internal ParsingListingLineEventHandler m_parsingListingLineDelegate;
        internal CommandSentEventHandler m_commandSentDelegate;
        internal ReplyReceivedEventHandler m_replyReceivedDelegate;
        internal EventHandler m_disconnectedDelegate;
        internal FileTransferStatusEventHandler m_fileTransferStatusDelegate;
        internal TransferringFileEventHandler m_sendingFileDelegate;
        internal TransferringFileEventHandler m_receivingFileDelegate;
        internal EventHandler m_stateChangedDelegate;
        internal MultipleFileTransferErrorEventHandler m_multipleFileTransferErrorDelegate;
        internal CertificateRequiredEventHandler m_certificateRequiredDelegate;
        internal CertificateReceivedEventHandler m_certificateReceivedDelegate;
        /// <summary>
        /// Defaults to '/', so LocalToServer and ServerToLocal translate paths unless set to zero.
        /// </summary>
        private char m_serverFolderSeparator = '/';

        /// <summary>
        /// Initialized at construction, so the first keep-alive waits one full interval after the
        /// client is created.
        /// </summary>
        private DateTime m_lastKeepAlive = DateTime.Now;
        /// <summary>
        /// Each client owns its engine, which holds the timeout, keep-alive interval, addresses,
        /// encoding and tracing writer used by the properties above.
        /// </summary>
        private FtpEngine m_engine = new FtpEngine();
        private ListingMethod m_currentListingMethod;
        /// <summary>
        /// null until the first FEAT request; GetRawExtendedFeaturesCache fills it, with an empty
        /// list after a failure.
        /// </summary>
        protected StringList m_rawExtendedFeatureCache;


        private string m_hostName = String.Empty;
        private DataChannelProtection m_currentDataChannelprotection;
        /// <summary>
        /// Guards m_state and m_commandChannel; StateChanged is always raised after it is released.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// null before the first Connect and after ReleaseCommandChannel; created by
        /// GetSafeCommandChannel.
        /// </summary>
        private FtpCommandChannel m_commandChannel;
        private bool m_sendTelnetInterruptSignal;

        /// <summary>
        /// Registers four default parsers, each flagged IsDefaultParser, in this order: DOS, Unix,
        /// AS400, VMS; ListingParsers exposes the list so callers can add more.
        /// </summary>
        public FtpClient() {
            m_parsers.Add( new FtpDosListingParser() { IsDefaultParser = true } );
            m_parsers.Add( new FtpUnixListingParser() { IsDefaultParser = true } );
            m_parsers.Add( new FtpAS400ListingParser() { IsDefaultParser = true } );
            m_parsers.Add( new FtpVmsListingParser() { IsDefaultParser = true } );
        }
    }
}
