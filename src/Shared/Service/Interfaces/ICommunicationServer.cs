using System;
using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

public delegate void ConnectionOpenDelegate(ICommunication communication);

/// <summary>
/// A server that raises OnConnectionOpen for each connection it accepts.
/// </summary>
public interface ICommunicationServer : IDisposable
{
	event ConnectionOpenDelegate OnConnectionOpen;
}

public interface IServiceServerCommunicationFactory
{
	ICommunicationServer Create(string workingDirectory = null, bool start = true);
}
