using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Ssl;

/// <summary>
/// A named socket connection; once connected, timeoutSeconds bounds each receive (0 waits for ever).
/// </summary>
public class SocketCommunication(Socket socket, int timeoutSeconds, string name) : ICommunication
{
	private NetworkStream _stream;

	public SocketCommunication(Socket socket, string name) : this(socket, 0, name)
	{
	}

	public string Name { get; } = name;

	public System.IO.Stream Stream => _stream ??= new NetworkStream(socket, true);

	public void Connect(EndPoint endPoint)
	{
		socket.ReceiveTimeout = timeoutSeconds * 1000;
		socket.Connect(endPoint);
	}

	public void Dispose()
	{
		socket.Dispose();
	}
}
