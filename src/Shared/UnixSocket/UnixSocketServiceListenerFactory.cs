/*
 * Holds the socket path, the connection-loss policy and the app factory, and builds a new,
 * unstarted UnixSocketServiceListener from them on each call, so every listener gets its own
 * LiveAppHandler.
 */
using Shared.Client.Logic;
using Shared.Client.Service;

namespace Shared.UnixSocket
{
    public class UnixSocketServiceListenerFactory : IServiceListenerFactory
    {
        private readonly string _path;

        private readonly bool _quitOnConnectionLost;

        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;

        public UnixSocketServiceListenerFactory(string path, bool quitOnConnectionLost,
            EmpowerLiveAppFactory empowerLiveAppFactory)
        {
            _path = path;
            _quitOnConnectionLost = quitOnConnectionLost;
            _empowerLiveAppFactory = empowerLiveAppFactory;
        }

        public IServiceListener CreateServiceListener()
        {
            // The caller must call Start on the returned listener.
            return new UnixSocketServiceListener(_empowerLiveAppFactory, _path, _quitOnConnectionLost);
        }
    }
}
