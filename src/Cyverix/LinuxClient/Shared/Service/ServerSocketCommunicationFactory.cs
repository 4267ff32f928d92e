using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Cyverix.LinuxClient.Shared.Service
{
    /// <summary>
    /// Starts the server when start is set; one that fails to start releases its lock file.
    /// </summary>
    public class ServerSocketCommunicationFactory : IServiceServerCommunicationFactory
    {
        public ICommunicationServer Create(bool start = true)
        {
            ServerSocket serverSocket = new ServerSocket();
            try
            {
                if (start)
                {
                    serverSocket.Start();
                }
            }
            catch
            {
                serverSocket.Dispose();
                throw;
            }
            return serverSocket;
        }
    }
}
