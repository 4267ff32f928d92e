/*
 * Runs a background accept loop over a socket that a subclass creates. Each accepted socket is
 * wrapped in a SocketCommunication and handed to the OnConnectionOpen subscribers.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Ssl.Server;

/// <summary>
/// Listens on the socket a subclass creates and raises OnConnectionOpen for each accepted
/// connection, from its own accept thread.
/// </summary>
public abstract class SocketListener(string name, bool quitOnConnectionLost) : IDisposable
{
	private Socket _socket;

	public event ConnectionOpenDelegate OnConnectionOpen;

	protected bool QuitOnConnectionLost { get; } = quitOnConnectionLost;

	protected abstract Socket CreateListenerSocket();

	public void Start()
	{
		_socket = CreateListenerSocket();
		// Allows up to 10 pending connections in the backlog.
		_socket.Listen(10);
		new Thread(AcceptLoop) { IsBackground = true, Name = name + " listener" }.Start();
	}

	private void AcceptLoop()
	{
		var socket = _socket;
		while (true)
		{
			Socket client;
			try
			{
				// Disposing the listening socket makes Accept throw, which ends the loop; this is
				// how Dispose stops the thread.
				client = socket.Accept();
			}
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
			{
				Log.Debug($"{name} listener stopped: {e.Message}");
				return;
			}
			// Handlers run on the accept thread, so a slow handler delays the next accept.
			OnConnectionOpen?.Invoke(new SocketCommunication(client, name + " connection"));
		}
	}

	public virtual void Dispose()
	{
		_socket?.Dispose();
	}
}
