/*
 * Gives the base SocketListener a socket bound to a Unix domain socket path, and removes that path
 * when disposed.
 */
using System.IO;
using System.Net.Sockets;
using Mono.Unix.Native;
using Shared.Openssl.Server;

namespace Shared.UnixSocket
{
    public class UnixSocketListener : SocketListener
    {
        private readonly string _path;

        public UnixSocketListener(string path, string name, bool quitOnConnectionLost = true)
            : base(name, quitOnConnectionLost)
        {
            _path = path;
        }

        public override void Dispose()
        {
            base.Dispose();
            try
            {
                // Runs after base disposal, and a failure to delete is ignored so that this step
                // never throws.
                File.Delete(_path);
            }
            catch
            {
            }
        }

        protected override Socket CreateListenerSocket()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Bind(new UnixDomainSocketEndPoint(_path));
            // Restricts the socket file to read and write for owner and group only, which is mode
            // 0660.
            Syscall.chmod(_path, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IWGRP);
            return socket;
        }
    }
}
