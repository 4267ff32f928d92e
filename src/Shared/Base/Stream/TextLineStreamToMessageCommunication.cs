/*
 * Wraps a byte connection so that each message is one UTF-8 line without a byte order mark, sent
 * at once and read back up to the next newline.
 */
using System.IO;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// Carries one message a line over a byte connection.
/// </summary>
public class TextLineStreamToMessageCommunication : ITextMessageCommunication
{
	private readonly ICommunication _communication;
	private readonly StreamReader _reader;
	private readonly StreamWriter _writer;

	public TextLineStreamToMessageCommunication(ICommunication communication)
	{
		_communication = communication;
		_reader = new StreamReader(communication.Stream, new UTF8Encoding(false));
		// AutoFlush pushes every line out immediately, and the fixed "\n" keeps the line ending
		// the same on every platform.
		_writer = new StreamWriter(communication.Stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
	}

	public void Send(string message)
	{
		_writer.WriteLine(message);
	}

	public string Receive()
	{
		try
		{
			// A read error is reported as null, the same as a closed connection.
			return _reader.ReadLine();
		}
		catch (IOException)
		{
			return null;
		}
	}

	public void Dispose()
	{
		_communication.Dispose();
	}
}
