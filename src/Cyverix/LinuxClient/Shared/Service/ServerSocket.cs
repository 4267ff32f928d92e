/*
 * Listens on a Unix domain socket in a working directory and hands each accepted connection to
 * OnConnectionOpen subscribers as a SocketCommunication. The constructor opens a lock file beside
 * the socket and keeps it open until Dispose. Start binds the socket and begins an accept loop in
 * which each callback starts the next accept. Dispose closes the listener, which ends that loop,
 * and then removes both files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Mono.Unix;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Ssl;
using Shared.Service.Interfaces;

namespace Cyverix.LinuxClient.Shared.Service
{
    /// <summary>
    /// Serves evsatix.sock in its working directory, with evsatix.lock there held open for the
    /// object's lifetime.
    /// </summary>
    public class ServerSocket : ICommunicationServer, IDisposable
    {
        private readonly string _lockfile;

        private readonly string _unixFile;

        private readonly Stream _locker;

        private Socket _listenSocket;

        public event ConnectionOpenDelegate OnConnectionOpen;

        public ServerSocket(string workingDirectory = null)
        {
            // Null selects the fixed runtime directory. The directory is not created here, so
            // opening the lock file fails if the directory is missing.
            workingDirectory ??= "/var/run/evsatix";
            _lockfile = Path.Combine(workingDirectory, "evsatix.lock");
            _unixFile = Path.Combine(workingDirectory, "evsatix.sock");
            try
            {
                // OpenWrite creates the file if it is absent. A failure is logged as fatal and
                // rethrown, so no instance exists without the open lock stream.
                _locker = File.OpenWrite(_lockfile);
            }
            catch
            {
                Log.Fatal("Unable to create lock file");
                throw;
            }
        }

        public void Start()
        {
            EndPoint endPoint = new UnixEndPoint(_unixFile);
            // A socket file left from an earlier run would make Bind fail, so it is removed first.
            if (File.Exists(_unixFile))
            {
                File.Delete(_unixFile);
            }

            _listenSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listenSocket.Bind(endPoint);
            _listenSocket.Listen(100);
            _listenSocket.BeginAccept(OnNewConnection, _listenSocket);
        }

        private void OnNewConnection(IAsyncResult ar)
        {
            Socket socket = (Socket)ar.AsyncState;
            try
            {
                Socket clientSocket = socket.EndAccept(ar);
                SocketCommunication socketCommunication = new SocketCommunication(clientSocket, "Server connection");
                try
                {
                    this.OnConnectionOpen?.Invoke(socketCommunication);
                }
                catch (Exception e)
                {
                    // A failing handler loses only its own connection; accepting goes on.
                    Log.Error("Could not open the server connection: " + e.Message);
                    socketCommunication.Dispose();
                }
                // Starting the next accept only after the handler returns keeps one accept pending
                // at a time.
                _listenSocket.BeginAccept(OnNewConnection, _listenSocket);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                // Dispose closed the listening socket, which ends the accept loop.
            }
        }

        public void Dispose()
        {
            // The null check lets a server that was never started still be disposed.
            _listenSocket?.Close();
            if (File.Exists(_unixFile))
            {
                File.Delete(_unixFile);
            }

            _locker.Close();
            File.Delete(_lockfile);
        }
    }
}
