/*
 * Opens a new client connection to a Unix domain socket at a fixed path on each Create call. It
 * wraps that connection as a line-based text message channel.
 */
using System;
using System.Net.Sockets;
using Mono.Unix;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl;


namespace Shared.Unix;

public class UnixSocketClientFactory(string socketPath, int connectTimeout) : ITextCommunicationFactory
{
	private readonly string _socketPath = socketPath;
	private readonly int _connectTimeout = connectTimeout;

	public ITextMessageCommunication Create()
	{
		UnixEndPoint socketEndpoint = new(_socketPath);
		// connectTimeout is in seconds: a value of 5 becomes a 5000 ms send timeout.
		Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP)
		{
			SendTimeout = _connectTimeout * 1000
		};

		socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 262144);
		socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 262144);
		try
		{
			SocketCommunication socketCommunication = new(socket, _connectTimeout, _socketPath + " connection");
			socketCommunication.Connect(socketEndpoint);
			return new TextLineStreamToMessageCommunication(socketCommunication);
		}
		catch (Exception)
		{
			// Disposing here keeps a failed connect from leaking the socket, and the original
			// exception is rethrown unchanged.
			socket.Dispose();
			throw;
		}
	}
}
