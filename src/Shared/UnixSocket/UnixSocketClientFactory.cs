/*
 * Creates client connections to a Unix domain socket at a fixed path and wraps each one so that
 * messages are exchanged as text lines.
 */
using System;
using System.Net.Sockets;
using Mono.Unix;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Openssl;
using Shared.Service.Interfaces;

namespace Shared.UnixSocket
{
    public class UnixSocketClientFactory : ITextCommunicationFactory
    {
        private readonly string _socketPath;
        private readonly int _connectTimeout;

        public UnixSocketClientFactory(string socketPath, int connectTimeout)
        {
            _socketPath = socketPath;
            _connectTimeout = connectTimeout;
        }

        public ITextMessageCommunication Create()
        {
            var endPoint = new UnixEndPoint(_socketPath);
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
            {
                SendTimeout = _connectTimeout * 1000
            };
            // The send and receive buffers are both set to 256 KiB.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 262144);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 262144);
            try
            {
                SocketCommunication socketCommunication = new SocketCommunication(socket, _connectTimeout, _socketPath + " connection");
                socketCommunication.Connect(endPoint);
                return new TextLineStreamToMessageCommunication(socketCommunication);
            }
            catch (Exception)
            {
                // If construction or Connect fails, the socket is disposed here before the
                // exception is rethrown, so the caller never receives an open handle.
                socket.Dispose();
                throw;
            }
        }
    }
}
