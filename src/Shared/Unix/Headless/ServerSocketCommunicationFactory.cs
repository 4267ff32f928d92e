using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Cyverix.LinuxClient.Shared.Service;

namespace Shared.Unix.Headless;

public class ServerSocketCommunicationFactory : IServiceServerCommunicationFactory
{
	public ICommunicationServer Create(string workingDirectory = null, bool start = true)
	{
		// Start is called here before returning, so callers always receive a server that is
		// already listening.
		ServerSocket serverSocket = new ServerSocket(workingDirectory);
		serverSocket.Start();
		return serverSocket;
	}
}
