using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Cyverix.LinuxClient.Shared.Service;

namespace Shared.Unix.Headless;

public class ServerSocketCommunicationFactory : IServiceServerCommunicationFactory
{
	public ICommunicationServer Create(string workingDirectory = null, bool start = true)
	{
		// With start set, Start is called here before returning, so callers receive a server
		// that is already listening; one that fails to start releases its lock file.
		ServerSocket serverSocket = new ServerSocket(workingDirectory);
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
