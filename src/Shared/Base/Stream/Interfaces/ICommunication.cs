using System;

namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A byte connection, such as an accepted or connected socket.
/// </summary>
public interface ICommunication : IDisposable
{
	System.IO.Stream Stream { get; }
}

/// <summary>
/// A connection that carries text messages; Receive gives null once the other side has closed.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
	void Send(string message);

	string Receive();
}

public interface ITextCommunicationFactory
{
	ITextMessageCommunication Create();
}
