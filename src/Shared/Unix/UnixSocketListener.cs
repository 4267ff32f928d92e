/*
 * Specializes SocketListener to accept connections on a Unix domain socket file, which it creates
 * at bind time and deletes on disposal.
 */
using System.IO;
using System.Net.Sockets;
using Mono.Unix.Native;
using Shared.Ssl.Server;

namespace Shared.Unix;

public class UnixSocketListener(string path, string name, bool quitOnConnectionLost = true)
	: SocketListener(name, quitOnConnectionLost)
{
	private readonly string _path = path;

	public override void Dispose()
	{
		base.Dispose();
		try
		{
			File.Delete(_path);
		}
		catch
		{
		}
	}

	protected override Socket CreateListenerSocket()
	{
		// Binding fails if the path already exists, so a leftover socket file is removed first.
		if (File.Exists(_path))
		{
			File.Delete(_path);
		}

		Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
		socket.Bind(new UnixDomainSocketEndPoint(_path));

		// Limits the new socket file to owner and group read/write, which is mode 0660.
		Syscall.chmod(_path, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IWGRP);

		return socket;
	}
}
