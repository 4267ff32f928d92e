using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Cyverix.LinuxClient.Shared.Service
{
    /// <summary>
    /// Always starts the server; the start argument is ignored.
    /// </summary>
    public class ServerSocketCommunicationFactory : IServiceServerCommunicationFactory
    {
        public ICommunicationServer Create(bool start = true)
        {
            ServerSocket serverSocket = new ServerSocket();
            serverSocket.Start();
            return serverSocket;
        }
    }
}
