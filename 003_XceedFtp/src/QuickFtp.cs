/*
 * Runs one-call FTP jobs: downloading remote files into a local folder, uploading local files into
 * a remote folder, listing a remote folder, and deleting remote files. Each public overload builds
 * an FtpConnection from its arguments and applies any optional settings it takes. It then hands
 * the connection to one of the private Do* workers. Each worker verifies the license, stores every
 * supplied callback with its userParams in the shared QuickFtpTransfer under a fixed key, and
 * subscribes a static handler that looks the pair up again. It then does the work, and in a
 * finally block unsubscribes the handlers and closes the connection. Because the transfer and
 * folder objects sit in static fields, the handlers always read whatever the most recent call
 * stored, so overlapping calls on different threads share that state.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;

using Xceed.Ftp;
using Xceed.FileSystem;
using Xceed.Compression;

namespace Xceed.Ftp
{
    /// <summary>
    /// Offers only static entry points; the overloads of each operation differ in how much of the
    /// connection setup the caller controls, and the shorter ones fill in fixed defaults before
    /// reaching the same worker.
    /// </summary>
    public static class QuickFtp
    {
        /// <summary>
        /// Replaced at the start of every Do* call; the four event handlers fetch their callback
        /// and userParams from it by key, so it must hold the current call's transfer before any
        /// connection or progression event fires.
        /// </summary>
        private static QuickFtpTransfer mg_quickFtpTransfer;
        /// <summary>
        /// Assigned only by DoReceive and DoSend, just before the copy starts; OnItemProgression
        /// writes the item callback's abort answer into it while the copy runs.
        /// </summary>
        private static MultipleItemListFolder mg_multipleItemListFolder;

        //quickFtpReceive
        public static void Receive( string hostname, string localDestinationFolder, params string[] filesToReceive )
        {
            // Relies on the connection constructor's own defaults for port and login; DoReceive
            // then gets replace, recursive and preservePaths all set to true, with no callbacks
            // and no userParams.
            FtpConnection ftpConnection = new FtpConnection( hostname );

            DoReceive( ftpConnection, localDestinationFolder, true, true, true, null, null, null, null, null, filesToReceive );
        }

        public static void Receive( string hostname, int port, string localDestinationFolder, params string[] filesToReceive )
        {
            // Same as the hostname-only form, except that the port is given explicitly.
            FtpConnection ftpConnection = new FtpConnection( hostname, port );

            DoReceive( ftpConnection, localDestinationFolder, true, true, true, null, null, null, null, null, filesToReceive );
        }

        public static void Receive( string hostname, int port, string username, string password, string localDestinationFolder, params string[] filesToReceive )
        {
            // Forwards with TransferMode.Stream, so only the overload below decides whether the
            // compressed-mode license check is needed.
            Receive( hostname, port, username, password, localDestinationFolder, TransferMode.Stream, filesToReceive );
        }

        public static void Receive( string hostname, int port, string username, string password, string localDestinationFolder, TransferMode transferMode, params string[] filesToReceive )
        {
            // This constructor takes a username and password but no security settings; those keep
            // the connection's defaults.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password );

            // Compressed mode needs its own licensed feature, checked before the mode is put on
            // the connection, so an unlicensed request fails before DoReceive runs.
            if( transferMode == TransferMode.ZLibCompressed )
            {
                Licenser.VerifyLicense( FeatureID.ModeZ );
            }

            ftpConnection.TransferMode = transferMode;

            DoReceive( ftpConnection, localDestinationFolder, true, true, true, null, null, null, null, null, filesToReceive );
        }

        public static void Receive( string hostname, int port, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string localDestinationFolder, params string[] filesToReceive )
        {
            // No username or password is passed here; the security settings go to the constructor
            // as given, and the remaining choices use the same fixed defaults as the simpler
            // overloads.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication );

            DoReceive( ftpConnection, localDestinationFolder, true, true, true, null, null, null, null, null, filesToReceive );
        }

        public static void Receive( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string localDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToReceive )
        {
            // Fills in the settings this overload does not take: no proxy, timeout 30, passive
            // transfers, binary representation, no trace writer, and stream mode. The cast gives
            // the null proxy argument the ProxyClient type.
            Receive( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication, localDestinationFolder, replaceExistingFiles, recursive, preservePaths, ( ProxyClient )null, 30, true, RepresentationType.Binary, null, synchronizingObject, certificateReceivedCallback, certificateRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, TransferMode.Stream, filesToReceive );
        }

        public static void Receive( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string localDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToReceive )
        {
            // Identical to the caller's arguments except for the added TransferMode.Stream, which
            // routes to the overload that configures everything.
            Receive( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication, localDestinationFolder, replaceExistingFiles, recursive, preservePaths, proxy, timeout, passiveTransfer, defaultRepresentationType, traceWriter, synchronizingObject, certificateReceivedCallback, certificateRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, TransferMode.Stream, filesToReceive );
        }

        public static void Receive( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string localDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, TransferMode transferMode, params string[] filesToReceive )
        {
            // The most complete Receive overload; every other Receive overload without its own
            // setup either ends here or repeats a subset of these steps.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication );

            // The proxy is only assigned when one is given, so a null argument leaves the
            // connection's own proxy setting untouched instead of overwriting it.
            if( proxy != null )
            {
                ftpConnection.Proxy = proxy;
            }

            // These four values are copied onto the connection as given; a null traceWriter is
            // assigned too.
            ftpConnection.Timeout = timeout;
            ftpConnection.PassiveTransfer = passiveTransfer;
            ftpConnection.DefaultRepresentationType = defaultRepresentationType;
            ftpConnection.TraceWriter = traceWriter;

            // Same license gate as the username/password overload: ZLibCompressed requires the
            // ModeZ feature before the mode is applied.
            if( transferMode == TransferMode.ZLibCompressed )
            {
                Licenser.VerifyLicense( FeatureID.ModeZ );
            }

            ftpConnection.TransferMode = transferMode;

            // Passed through unchanged, null included; it is set last, just before DoReceive
            // subscribes its handlers to this connection.
            ftpConnection.SynchronizingObject = synchronizingObject;

            // Unlike the shorter overloads, this one forwards the caller's replace, recursive and
            // preservePaths choices and all four callbacks with their userParams.
            DoReceive( ftpConnection, localDestinationFolder, replaceExistingFiles, recursive, preservePaths, certificateReceivedCallback, certificateRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, filesToReceive );
        }

        //quickFtpSend
        public static void Send( string hostname, string remoteDestinationFolder, params string[] filesToSend )
        {
            // Upload counterpart of the hostname-only Receive: default port and login, replace,
            // recursive and preservePaths all true, and no callbacks.
            FtpConnection ftpConnection = new FtpConnection( hostname );

            DoSend( ftpConnection, remoteDestinationFolder, true, true, true, null, null, null, null, null, filesToSend );
        }

        public static void Send( string hostname, int port, string remoteDestinationFolder, params string[] filesToSend )
        {
            // Same as above with an explicit port.
            FtpConnection ftpConnection = new FtpConnection( hostname, port );

            DoSend( ftpConnection, remoteDestinationFolder, true, true, true, null, null, null, null, null, filesToSend );
        }

        public static void Send( string hostname, int port, string username, string password, string remoteDestinationFolder, params string[] filesToSend )
        {
            // Unlike its Receive counterpart, this username/password overload takes no transfer
            // mode and calls DoSend directly, so uploads through it always keep the connection's
            // default mode.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password );

            DoSend( ftpConnection, remoteDestinationFolder, true, true, true, null, null, null, null, null, filesToSend );
        }

        public static void Send( string hostname, int port, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string remoteDestinationFolder, params string[] filesToSend )
        {
            // Security settings without a username or password, with the same fixed defaults as
            // the shorter Send overloads.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication );

            DoSend( ftpConnection, remoteDestinationFolder, true, true, true, null, null, null, null, null, filesToSend );
        }

        public static void Send( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string remoteDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToSend )
        {
            // Supplies no proxy, timeout 30, passive transfers, binary representation and no trace
            // writer, then goes through the overload below, which adds stream mode.
            Send( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication, remoteDestinationFolder, replaceExistingFiles, recursive, preservePaths, ( ProxyClient )null, 30, true, RepresentationType.Binary, null, synchronizingObject, certificateReceivedCallback, certificateRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, filesToSend );
        }

        public static void Send( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string remoteDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToSend )
        {
            // Adds TransferMode.Stream and forwards everything else unchanged to the fully
            // configurable Send.
            Send( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication, remoteDestinationFolder, replaceExistingFiles, recursive, preservePaths, proxy, timeout, passiveTransfer, defaultRepresentationType, traceWriter, synchronizingObject, certificateReceivedCallback, certificateRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, TransferMode.Stream, filesToSend );
        }

        public static void Send( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string remoteDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, TransferMode transferMode, params string[] filesToSend )
        {
            // The fully configurable Send; it configures the connection exactly as the matching
            // Receive does, then hands it to DoSend instead of DoReceive.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication );

            // Only a non-null proxy replaces the connection's setting.
            if( proxy != null )
            {
                ftpConnection.Proxy = proxy;
            }

            ftpConnection.Timeout = timeout;
            ftpConnection.PassiveTransfer = passiveTransfer;
            ftpConnection.DefaultRepresentationType = defaultRepresentationType;
            ftpConnection.TraceWriter = traceWriter;

            // Compressed uploads need the ModeZ license feature, checked before the transfer mode
            // is applied.
            if( transferMode == TransferMode.ZLibCompressed )
            {
                Licenser.VerifyLicense( FeatureID.ModeZ );
            }

            ftpConnection.TransferMode = transferMode;

            // The synchronizing object is assigned as given, null included, before DoSend attaches
            // its event handlers.
            ftpConnection.SynchronizingObject = synchronizingObject;

            // Carries the caller's replace, recursive and preservePaths flags and every callback
            // to the worker.
            DoSend( ftpConnection, remoteDestinationFolder, replaceExistingFiles, recursive, preservePaths, certificateReceivedCallback, certificateRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, filesToSend );
        }

        //quickFTPGetContents
        public static QuickFtpItem[] GetFtpContents( string hostname, string remoteFolderToList, bool recursive, params string[] filters )
        {
            // Listing overloads take no progression callbacks or userParams; the short forms pass
            // no certificate callbacks either.
            FtpConnection ftpConnection = new FtpConnection( hostname );

            return DoGetContents( ftpConnection, remoteFolderToList, recursive, null, null, filters );
        }

        public static QuickFtpItem[] GetFtpContents( string hostname, int port, string remoteFolderToList, bool recursive, params string[] filters )
        {
            // Same as the hostname-only listing, with an explicit port.
            FtpConnection ftpConnection = new FtpConnection( hostname, port );

            return DoGetContents( ftpConnection, remoteFolderToList, recursive, null, null, filters );
        }

        public static QuickFtpItem[] GetFtpContents( string hostname, int port, string username, string password, string remoteFolderToList, bool recursive, params string[] filters )
        {
            // Credentials only; security settings keep the connection's defaults.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password );

            return DoGetContents( ftpConnection, remoteFolderToList, recursive, null, null, filters );
        }

        public static QuickFtpItem[] GetFtpContents( string hostname, int port, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, string remoteFolderToList, bool recursive, params string[] filters )
        {
            // Security settings without credentials; still no certificate callbacks, so
            // certificate events are left to the connection's default handling.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication );

            return DoGetContents( ftpConnection, remoteFolderToList, recursive, null, null, filters );
        }

        public static QuickFtpItem[] GetFtpContents( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, string remoteFolderToList, bool recursive, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, params string[] filters )
        {
            // Forwards with TransferMode.Stream; unlike Receive and Send, this overload expects
            // the caller to supply proxy, timeout and the other settings.
            return GetFtpContents( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication, proxy, timeout, passiveTransfer, defaultRepresentationType, traceWriter, remoteFolderToList, recursive, synchronizingObject, certificateReceivedCallback, certificateRequiredCallback, TransferMode.Stream, filters );
        }

        public static QuickFtpItem[] GetFtpContents( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, string remoteFolderToList, bool recursive, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, TransferMode transferMode, params string[] filters )
        {
            // Configures the connection in the same order as the full Receive and Send overloads,
            // then lists the folder.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication );

            // A null proxy leaves the connection's setting untouched.
            if( proxy != null )
            {
                ftpConnection.Proxy = proxy;
            }

            ftpConnection.Timeout = timeout;
            ftpConnection.PassiveTransfer = passiveTransfer;
            ftpConnection.DefaultRepresentationType = defaultRepresentationType;
            ftpConnection.TraceWriter = traceWriter;

            // Listing in compressed mode still needs the ModeZ license feature.
            if( transferMode == TransferMode.ZLibCompressed )
            {
                Licenser.VerifyLicense( FeatureID.ModeZ );
            }

            ftpConnection.TransferMode = transferMode;

            ftpConnection.SynchronizingObject = synchronizingObject;

            // Only the two certificate callbacks travel with the listing; the filters array is
            // forwarded as received.
            return DoGetContents( ftpConnection, remoteFolderToList, recursive, certificateReceivedCallback, certificateRequiredCallback, filters );
        }

        //quickFtpDelete
        public static void Delete( string hostname, bool recursive, params string[] filesToDelete )
        {
            // Deletion needs no local folder; recursive decides whether matching files in
            // subfolders are removed as well.
            FtpConnection ftpConnection = new FtpConnection( hostname );

            // No certificate callbacks and no userParams are passed for the short Delete forms.
            DoDelete( ftpConnection, recursive, null, null, null, filesToDelete );
        }

        public static void Delete( string hostname, int port, bool recursive, params string[] filesToDelete )
        {
            // Same as above with an explicit port.
            FtpConnection ftpConnection = new FtpConnection( hostname, port );

            DoDelete( ftpConnection, recursive, null, null, null, filesToDelete );
        }

        public static void Delete( string hostname, int port, string username, string password, bool recursive, params string[] filesToDelete )
        {
            // Credentials only, with no certificate callbacks.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password );

            DoDelete( ftpConnection, recursive, null, null, null, filesToDelete );
        }

        public static void Delete( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, bool recursive, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, object userParams, params string[] filesToDelete )
        {
            // Forwards with TransferMode.Stream; the proxy, timeout and other settings come from
            // the caller.
            Delete( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication, recursive, proxy, timeout, passiveTransfer, defaultRepresentationType, traceWriter, synchronizingObject, certificateReceivedCallback, certificateRequiredCallback, userParams, TransferMode.Stream, filesToDelete );
        }

        public static void Delete( string hostname, int port, string username, string password, AuthenticationMethod authenticationMethod, VerificationFlags verificationFlags, Certificate clientCertificate, DataChannelProtection dataChannelProtection, bool implicitAuthentication, bool recursive, ProxyClient proxy, int timeout, bool passiveTransfer, RepresentationType defaultRepresentationType, TextWriter traceWriter, ISynchronizeInvoke synchronizingObject, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, object userParams, TransferMode transferMode, params string[] filesToDelete )
        {
            // Sets the same connection properties as the other full overloads, though here the
            // synchronizing object is assigned first.
            FtpConnection ftpConnection = new FtpConnection( hostname, port, username, password, authenticationMethod, verificationFlags, clientCertificate, dataChannelProtection, implicitAuthentication );

            ftpConnection.SynchronizingObject = synchronizingObject;

            // Only a non-null proxy overrides the connection's setting.
            if( proxy != null )
            {
                ftpConnection.Proxy = proxy;
            }

            ftpConnection.Timeout = timeout;
            ftpConnection.PassiveTransfer = passiveTransfer;
            ftpConnection.DefaultRepresentationType = defaultRepresentationType;
            ftpConnection.TraceWriter = traceWriter;

            // The ModeZ license feature is checked whenever compressed mode is requested, even for
            // a deletion.
            if( transferMode == TransferMode.ZLibCompressed )
            {
                Licenser.VerifyLicense( FeatureID.ModeZ );
            }

            ftpConnection.TransferMode = transferMode;

            // userParams is stored with the certificate callbacks, but the certificate callback
            // signatures take no userParams, so the callbacks never see it.
            DoDelete( ftpConnection, recursive, certificateReceivedCallback, certificateRequiredCallback, userParams, filesToDelete );
        }



        /// <summary>
        /// Bridges the connection's CertificateReceived event to the user's callback. It is
        /// subscribed only when that callback was stored under the same key, so the lookup finds a
        /// two-element array: the callback, then userParams.
        /// </summary>
        private static void OnCertificateReceivedEventHandler( object sender, CertificateReceivedEventArgs e )
        {
            object[] userData = mg_quickFtpTransfer.GetUserData( "CertificateReceived" );

            CertificateReceivedCallback certificateReceivedCallback = ( CertificateReceivedCallback )userData[ 0 ];

            object userParams = userData[ 1 ];

            // Starting values if the callback leaves the ref arguments alone: the server
            // certificate is rejected and no verification flags are set.
            VerificationAction verificationAction = VerificationAction.Reject;
            VerificationFlags verificationFlags = VerificationFlags.None;

            // The callback sees the certificate and the connection's verification status, and may
            // change the action and flags through the ref arguments.
            certificateReceivedCallback( e.ServerCertificate, ref verificationAction, ref verificationFlags, e.Status );

            // Writing the results back into the event args is how the connection learns the
            // callback's decision.
            e.Action = verificationAction;
            e.Flags = verificationFlags;
        }

        /// <summary>
        /// Bridges CertificateRequired to the stored callback, which receives the event's
        /// Certificate and has no other channel for a reply.
        /// </summary>
        private static void OnCertificateRequiredEventHandler( object sender, CertificateRequiredEventArgs e )
        {
            object[] userData = mg_quickFtpTransfer.GetUserData( "CertificateRequired" );

            CertificateRequiredCallback certificateRequiredCallback = ( CertificateRequiredCallback )userData[ 0 ];

            object userParams = userData[ 1 ];

            certificateRequiredCallback( e.Certificate );
        }

        /// <summary>
        /// Flattens the event's per-file and all-files counters into the callback's plain
        /// arguments. It adds the current item's full name and the userParams stored with this
        /// callback.
        /// </summary>
        private static void OnByteProgression( object sender, ByteProgressionEventArgs e )
        {
            object[] userData = mg_quickFtpTransfer.GetUserData( "ByteProgression" );

            ByteProgressionCallback byteProgressionCallback = ( ByteProgressionCallback )userData[ 0 ];

            object userParams = userData[ 1 ];

            // For example, 512 of 2048 bytes done in the current file and 1536 of 8192 bytes
            // overall arrive as processed, total and percent for each level, with the percents
            // taken from the event.
            byteProgressionCallback( e.CurrentItem.FullName, e.CurrentFileBytes.Processed, e.CurrentFileBytes.Total, e.CurrentFileBytes.Percent, e.AllFilesBytes.Processed, e.AllFilesBytes.Total, e.AllFilesBytes.Percent, userParams );
        }

        /// <summary>
        /// Forwards item-level progress and lets the callback ask to stop the copy through its ref
        /// abort argument.
        /// </summary>
        private static void OnItemProgression( object sender, ItemProgressionEventArgs e )
        {
            object[] userData = mg_quickFtpTransfer.GetUserData( "ItemProgression" );

            ItemProgressionCallback itemProgressionCallback = ( ItemProgressionCallback ) userData[ 0 ];

            object userParams = userData[ 1 ];

            // Reset to false on every event, so a callback that never sets it lets the operation
            // continue.
            bool abort = false;

            itemProgressionCallback( e.CurrentItem.FullName, e.AllItems.Processed, e.AllItems.Total, e.AllItems.Percent, ref abort, userParams );

            // Assigned on every item event, so the property always holds the answer from the
            // latest callback invocation.
            mg_multipleItemListFolder.AbortCurrentOperation = abort;
        }

        /// <summary>
        /// Downloads the named remote paths into a local disk folder using the shared transfer and
        /// folder objects, translating library file-system failures into QuickFtpException.
        /// </summary>
        private static void DoReceive( FtpConnection ftpConnection, string localDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToReceive )
        {
            // The license check runs before the try, so a license failure surfaces as thrown
            // rather than as a QuickFtpException.
            Licenser.VerifyLicense( FeatureID.QuickFtp );

            try
            {
                // A fresh transfer per call, cleared of user data, so handlers subscribed below
                // cannot pick up callbacks stored by an earlier call.
                mg_quickFtpTransfer = new QuickFtpTransfer( ftpConnection );

                mg_quickFtpTransfer.ResetUserData();

                // Collects the progression subscriptions; this object is passed to CopyFilesTo,
                // which is how byte and item events reach the handlers.
                FileSystemEvents fileSystemEvents = new FileSystemEvents();

                // Each callback is wired in two steps, subscribing the static handler and storing
                // the callback with userParams under the key that handler reads; the key strings
                // must match exactly.
                if( certificateReceivedCallback != null )
                {
                    ftpConnection.CertificateReceived += new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );

                    mg_quickFtpTransfer.AddUserData( "CertificateReceived", new object[] { certificateReceivedCallback, userParams } );
                }

                if( certificateRequiredCallback != null )
                {
                    ftpConnection.CertificateRequired += new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );

                    mg_quickFtpTransfer.AddUserData( "CertificateRequired", new object[] { certificateRequiredCallback, userParams } );
                }

                // Progression handlers go on the FileSystemEvents object, while certificate
                // handlers go on the connection itself.
                if( byteProgressionCallback != null )
                {
                    fileSystemEvents.ByteProgression += new ByteProgressionEventHandler( OnByteProgression );

                    mg_quickFtpTransfer.AddUserData( "ByteProgression", new object[] { byteProgressionCallback, userParams } );
                }

                if( itemProgressionCallback != null )
                {
                    fileSystemEvents.ItemProgression += new ItemProgressionEventHandler( OnItemProgression );

                    mg_quickFtpTransfer.AddUserData( "ItemProgression", new object[] { itemProgressionCallback, userParams } );
                }

                // DoSend passes true here and DoReceive passes false; that flag is the only
                // difference between how the two build their source item list.
                List<FileSystemItem> sourceItems = mg_quickFtpTransfer.CreateItemListFromPath( false, filesToReceive, recursive );

                // The source items are wrapped in one folder-like object, so a single CopyFilesTo
                // call moves all of them; preservePaths is handed over at construction.
                mg_multipleItemListFolder = new MultipleItemListFolder( sourceItems, preservePaths );

                // The destination is a local disk folder, the opposite of DoSend, whose
                // destination is an FtpFolder on the same connection.
                DiskFolder destination = new DiskFolder( localDestinationFolder );

                // Copies every source item into the destination using the caller's recursive and
                // replace choices; the null argument is passed as given.
                mg_multipleItemListFolder.CopyFilesTo( fileSystemEvents, null, destination, recursive, replaceExistingFiles );
            }
            catch( FileSystemException e )
            {
                // Only FileSystemException is wrapped; any other exception type leaves this method
                // unchanged, after the finally block has run.
                throw new QuickFtpException( "An error occurred while transferring file.", e );
            }
            finally
            {
                // Removing a freshly created delegate works because delegates to the same static
                // method compare equal, so the subscription made above is the one removed.
                if( certificateReceivedCallback != null )
                {
                    ftpConnection.CertificateReceived -= new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );
                }

                if( certificateRequiredCallback != null )
                {
                    ftpConnection.CertificateRequired -= new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );
                }

                // Closing the connection on success and failure alike means each call opens its
                // own connection and leaves nothing open behind it.
                if( ftpConnection != null )
                {
                    ftpConnection.CloseConnections();
                }
            }
        }

        /// <summary>
        /// Lists a remote folder, optionally recursively and filtered, and returns the entries as
        /// QuickFtpItem objects.
        /// </summary>
        private static QuickFtpItem[] DoGetContents( FtpConnection ftpConnection, string remoteFolderToList, bool recursive, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, string[] filters )
        {
            // Checked before the try, so a license failure is not wrapped in QuickFtpException.
            Licenser.VerifyLicense( FeatureID.QuickFtp );

            // The transfer is created and reset before the try, unlike in DoReceive and DoSend,
            // where this happens inside it.
            mg_quickFtpTransfer = new QuickFtpTransfer( ftpConnection );

            mg_quickFtpTransfer.ResetUserData();

            QuickFtpItem[] quickFtpFileInfos = null;

            try
            {
                if( ftpConnection == null )
                    throw new ArgumentNullException( "ftpConnection" );

                FtpFolder remoteFolder = new FtpFolder( ftpConnection, remoteFolderToList );
                if( remoteFolder == null )
                {
                    throw new QuickFtpException( "The ftp folder : " + remoteFolderToList + " wasn't found" );
                }

                if( certificateReceivedCallback != null )
                {
                    ftpConnection.CertificateReceived += new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );

                    // Listing has no userParams, so null is stored in the second slot where the
                    // other workers store userParams.
                    mg_quickFtpTransfer.AddUserData( "CertificateReceived", new object[] { certificateReceivedCallback, null } );
                }

                if( certificateRequiredCallback != null )
                {
                    ftpConnection.CertificateRequired += new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );

                    mg_quickFtpTransfer.AddUserData( "CertificateRequired", new object[] { certificateRequiredCallback, null } );
                }

                // The filters array is handed to the transfer along with the recursive flag, and
                // the transfer produces the entries.
                Xceed.FileSystem.Quick.AbstractQuickActionItem[] treeItemsInfo = mg_quickFtpTransfer.GetFolderContents( remoteFolder, recursive, filters );

                // Each entry is cast to QuickFtpItem by ConvertToQuickFtpItem; a failed cast
                // throws InvalidCastException, which the catch below does not wrap.
                quickFtpFileInfos = Array.ConvertAll( treeItemsInfo, ConvertToQuickFtpItem );
            }
            catch( FileSystemException e )
            {
                // Library file-system errors during listing are wrapped with this message and the
                // original as the inner exception.
                throw new QuickFtpException( "An error occurred while getting content of ftp folder ", e );
            }
            finally
            {
                if( certificateReceivedCallback != null )
                {
                    ftpConnection.CertificateReceived -= new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );
                }

                if( certificateRequiredCallback != null )
                {
                    ftpConnection.CertificateRequired -= new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );
                }

                // The connection is closed before the result is returned, so the returned items
                // are detached from any open session.
                if( ftpConnection != null )
                {
                    ftpConnection.CloseConnections();
                }
            }

            // Ensures callers get an empty array rather than null.
            if( quickFtpFileInfos == null )
            {
                quickFtpFileInfos = new QuickFtpItem[0];
            }

            return quickFtpFileInfos;
        }

        /// <summary>
        /// Uploads local paths into a remote folder; it follows the same steps as DoReceive, with
        /// the copy direction reversed.
        /// </summary>
        private static void DoSend( FtpConnection ftpConnection, string remoteDestinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToSend )
        {
            // Runs before the try, so a license failure is neither wrapped nor followed by the
            // finally block.
            Licenser.VerifyLicense( FeatureID.QuickFtp );

            try
            {
                // A new transfer with its user data cleared, so the handlers read only the
                // callbacks registered by this call.
                mg_quickFtpTransfer = new QuickFtpTransfer( ftpConnection );

                mg_quickFtpTransfer.ResetUserData();

                FileSystemEvents fileSystemEvents = new FileSystemEvents();

                // Each certificate callback is both subscribed on the connection and stored under
                // its key with userParams.
                if( certificateReceivedCallback != null )
                {
                    ftpConnection.CertificateReceived += new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );

                    mg_quickFtpTransfer.AddUserData( "CertificateReceived", new object[] { certificateReceivedCallback, userParams } );
                }

                if( certificateRequiredCallback != null )
                {
                    ftpConnection.CertificateRequired += new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );

                    mg_quickFtpTransfer.AddUserData( "CertificateRequired", new object[] { certificateRequiredCallback, userParams } );
                }

                // Progression callbacks reach the copy through the FileSystemEvents object passed
                // to CopyFilesTo below.
                if( byteProgressionCallback != null )
                {
                    fileSystemEvents.ByteProgression += new ByteProgressionEventHandler( OnByteProgression );

                    mg_quickFtpTransfer.AddUserData( "ByteProgression", new object[] { byteProgressionCallback, userParams } );
                }

                if( itemProgressionCallback != null )
                {
                    fileSystemEvents.ItemProgression += new ItemProgressionEventHandler( OnItemProgression );

                    mg_quickFtpTransfer.AddUserData( "ItemProgression", new object[] { itemProgressionCallback, userParams } );
                }

                // True marks this as the upload direction; DoReceive passes false with the same
                // path list and recursive flag.
                List<FileSystemItem> sourceItems = mg_quickFtpTransfer.CreateItemListFromPath( true, filesToSend, recursive );

                mg_multipleItemListFolder = new MultipleItemListFolder( sourceItems, preservePaths );

                // The remote destination shares the connection that the transfer was built on, so
                // one session serves the whole upload.
                FtpFolder destination = new FtpFolder( ftpConnection, remoteDestinationFolder );

                // One call copies every source item; with replaceExistingFiles false, existing
                // remote files are handled by the library according to that flag.
                mg_multipleItemListFolder.CopyFilesTo( fileSystemEvents, null, destination, recursive, replaceExistingFiles );
            }
            catch( FileSystemException e )
            {
                // Only FileSystemException is rewrapped; other exceptions pass through after
                // cleanup.
                throw new QuickFtpException( "An error occurred while transferring file.", e );
            }
            finally
            {
                // Unsubscribes with equal delegates to the same static handlers, so the next call
                // starts with no leftover subscriptions.
                if( certificateReceivedCallback != null )
                {
                    ftpConnection.CertificateReceived -= new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );
                }

                if( certificateRequiredCallback != null )
                {
                    ftpConnection.CertificateRequired -= new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );
                }

                // Closes the connection whether the upload succeeded or failed.
                if( ftpConnection != null )
                {
                    ftpConnection.CloseConnections();
                }
            }
        }

        /// <summary>
        /// Deletes remote files matching each given path or pattern. It splits every entry into a
        /// parent folder and a name or wildcard, then deletes every file that the folder reports
        /// for that pattern.
        /// </summary>
        private static void DoDelete( FtpConnection ftpConnection, bool recursive, CertificateReceivedCallback certificateReceivedCallback, CertificateRequiredCallback certificateRequiredCallback, object userParams, params string[] filesToDelete )
        {
            Licenser.VerifyLicense( FeatureID.QuickFtp );

            // Unlike the other workers, this one does not call ResetUserData, and it registers the
            // certificate handlers before the try.
            mg_quickFtpTransfer = new QuickFtpTransfer( ftpConnection );

            if( certificateReceivedCallback != null )
            {
                ftpConnection.CertificateReceived += new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );

                mg_quickFtpTransfer.AddUserData( "CertificateReceived", new object[] { certificateReceivedCallback, userParams } );
            }

            if( certificateRequiredCallback != null )
            {
                ftpConnection.CertificateRequired += new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );

                mg_quickFtpTransfer.AddUserData( "CertificateRequired", new object[] { certificateRequiredCallback, userParams } );
            }

            try
            {
                // Each entry is handled on its own; a missing folder or other error stops the
                // loop, leaving entries already processed deleted.
                foreach( string fileToDelete in filesToDelete )
                {
                    string parentDirectoryPath = string.Empty;
                    
                    try
                    {
                        // GetDirectoryName returns null for a root path and an empty string for a
                        // bare name, both handled below; a too-long path is rethrown as
                        // FileSystemIOException with the original as its inner exception.
                        parentDirectoryPath = Path.GetDirectoryName( fileToDelete );       
                    }
                    catch( PathTooLongException castException )
                    {
                        throw new FileSystemIOException( "The parent's full name is too long", null, castException );
                    }

                    // The part after the last separator; for example, an entry for the logs folder
                    // ending in *.txt yields the name *.txt and that folder as its parent.
                    string fileNameOrPattern = Path.GetFileName( fileToDelete );

                    //GetDirectory name can return nothing if the path is just a single character, in that case it is the root of the drive.
                    if ( String.IsNullOrEmpty( parentDirectoryPath ) )
                    {
                        // For example, report.txt has no directory part, so its parent becomes the
                        // bare separator and it is looked up at the root.
                        parentDirectoryPath = Path.DirectorySeparatorChar.ToString();
                    }

                    // A trailing separator is added when the parent lacks one; a parent already
                    // ending in either separator is left alone, so none is doubled.
                    if ( !parentDirectoryPath.EndsWith( Path.DirectorySeparatorChar.ToString() ) &&
                        !parentDirectoryPath.EndsWith( Path.AltDirectorySeparatorChar.ToString() ) )
                    {
                        parentDirectoryPath += Path.DirectorySeparatorChar;   
                    }

                    // An entry ending in a separator has an empty file name, so it is widened to
                    // "*" and every file in that folder matches.
                    if ( String.IsNullOrEmpty( fileNameOrPattern ) )
                    {
                        fileNameOrPattern = "*";
                        
                    }

                    // The parent folder is opened on the same connection for every entry.
                    FtpFolder parentDirectory = new FtpFolder( ftpConnection, parentDirectoryPath );

                    if ( !parentDirectory.Exists )
                    {
                        // ArgumentException is not a FileSystemException, so this error escapes
                        // the catch below and reaches the caller unwrapped.
                        throw new ArgumentException( "The folder does not exist on the ftp host: " + parentDirectoryPath, "filesToDelete" );
                    }
                    
                    // Only what GetFiles returns for the pattern is deleted; with recursive set,
                    // matching files in subfolders are included.
                    foreach( AbstractFile file in parentDirectory.GetFiles( recursive, fileNameOrPattern ) )
                    {
                        try
                        {
                            // A file that no longer exists when its turn comes is skipped, so the
                            // remaining matches are still deleted.
                            file.Delete();
                        }
                        catch (ItemDoesNotExistException)
                        {
                            //we continue deleting any file found. 
                        }
                    }
                }
            }
            catch( FileSystemException e )
            {
                // Library file-system errors from any entry are wrapped with this message and the
                // original as the inner exception.
                throw new QuickFtpException( "An error occurred while deleting files on the ftp file.", e );
            }
            finally
            {
                // Removes the certificate handlers added at the start, before the connection is
                // closed.
                if( certificateReceivedCallback != null )
                {
                    ftpConnection.CertificateReceived -= new CertificateReceivedEventHandler( OnCertificateReceivedEventHandler );
                }

                if( certificateRequiredCallback != null )
                {
                    ftpConnection.CertificateRequired -= new CertificateRequiredEventHandler( OnCertificateRequiredEventHandler );
                }

                // Closes the connection after all entries are processed or the first error stops
                // the loop.
                if( ftpConnection != null )
                {
                    ftpConnection.CloseConnections();
                }
            }
        }

        /// <summary>
        /// Conversion used by Array.ConvertAll; it is a plain cast, so it throws
        /// InvalidCastException for an entry that is not a QuickFtpItem.
        /// </summary>
        private static QuickFtpItem ConvertToQuickFtpItem( Xceed.FileSystem.Quick.AbstractQuickActionItem item )
        {
            return ( QuickFtpItem )item;
        }

        /// <summary>
        /// Receives the current item's name, its processed and total bytes and percent, the same
        /// three values for all files, and the userParams given to the public call.
        /// </summary>
        public delegate void ByteProgressionCallback( string currentItemName, long currentItemBytesProcessed, long currentItemTotalBytes, byte currentItemPercent, long allFilesBytesProcessed, long allFilesTotalBytes, byte allFilesPercent, object userParams );
        /// <summary>
        /// The handler starts both ref values at Reject and None, so the callback must set the
        /// action to accept a certificate.
        /// </summary>
        public delegate void CertificateReceivedCallback( Certificate serverCertificate, ref VerificationAction verificationAction, ref VerificationFlags verificationFlags, VerificationStatus verificationStatus );
        /// <summary>
        /// Called with the Certificate from the connection's CertificateRequired event; it gets no
        /// userParams.
        /// </summary>
        public delegate void CertificateRequiredCallback( Certificate certificate );
        /// <summary>
        /// abort starts false for each item; the value the callback leaves is written to
        /// AbortCurrentOperation after it returns.
        /// </summary>
        public delegate void ItemProgressionCallback( string currentItemName, long itemsProcessed, long totalItemsCount, byte totalItemsPercent, ref bool abort, object userParams );
    }
}
