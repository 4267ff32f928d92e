/*
 * Accepts connections on a Unix socket and hands each one to a LiveAppHandler, which creates an
 * app for that connection. Each connection is first wrapped as a line-based text channel. The
 * handler's shutdown callback is surfaced through OnShutdown, and pings are delegated to the
 * handler.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Mono.Unix;
using Mono.Unix.Native;


namespace Shared.Unix;

public class UnixSocketServiceListener: IServiceListener
{
	public event Action OnShutdown;

	private readonly UnixSocketListener _listener;
	private readonly Client.App.Connection.LiveAppHandler _liveAppHandler;

	public UnixSocketServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, string path,
		bool quitOnConnectionLost, bool allowMultipleConnections = false)
	{
		_liveAppHandler = new Client.App.Connection.LiveAppHandler(empowerLiveAppFactory,
			quitOnConnectionLost, () => { OnShutdown?.Invoke(); }, allowMultipleConnections);

		_listener = new UnixSocketListener(path, "Service", quitOnConnectionLost);
		_listener.OnConnectionOpen += Listener_OnConnectionOpen;
	}

	/// <summary>
	/// Stops the listener before disposing the handler, so no new connection reaches a disposed
	/// handler; killConnections is passed on to the handler.
	/// </summary>
	public void Dispose(bool killConnections)
	{
		_listener.Dispose();
		_liveAppHandler.Dispose(killConnections);
	}

	public void Dispose()
	{
		Dispose(true);
	}

	public void Start()
	{
		_listener.Start();
	}

	public Task<bool> PingAsync(int timeoutMilliseconds)
	{
		return _liveAppHandler.PingAsync(timeoutMilliseconds);
	}

	/// <summary>
	/// Subclasses may override this to wrap the stream differently; returning null makes the caller
	/// close the connection.
	/// </summary>
	protected virtual ITextMessageCommunication CreateCommunicationHandler(ICommunication socketCommunication)
	{
		return new TextLineStreamToMessageCommunication(socketCommunication);
	}

	private void Listener_OnConnectionOpen(ICommunication socketCommunication)
	{
		ITextMessageCommunication communication = CreateCommunicationHandler(socketCommunication);
		if (communication == null)
		{
			socketCommunication.Dispose();
			return;
		}

		IDisposable liveApp = _liveAppHandler.CreateLiveApp(communication);
		if (liveApp == null)
		{
			socketCommunication.Dispose(); // Dispose if App could not be created
		}
	}
}
