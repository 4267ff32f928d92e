/*
 * Creates UnixSocketServiceListener instances from a stored socket path, a quit-on-connection-lost
 * flag and an EmpowerLiveAppFactory.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Shared.Unix;

public class UnixSocketServiceListenerFactory: IServiceListenerFactory
{
	private readonly string _path;
	private readonly bool _quitOnConnectionLost;
	private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;

	public UnixSocketServiceListenerFactory(string path, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory)
	{
		_path = path;
		_quitOnConnectionLost = quitOnConnectionLost;
		_empowerLiveAppFactory = empowerLiveAppFactory;
	}

	public IServiceListener CreateServiceListener()
	{
		// Each call returns a new listener, passing false for allowMultipleConnections explicitly,
		// which matches the listener's default.
		return new UnixSocketServiceListener(_empowerLiveAppFactory, _path, _quitOnConnectionLost, false);
	}
}
