/*
 * Accepts service connections on a Unix domain socket and turns each one into a live app. The
 * listener raises a connection event, and the handler wraps the raw stream as line-based text
 * messages and passes it to LiveAppHandler. Connections are accepted only after Start is called.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Shared.Client.Service;

namespace Shared.UnixSocket
{
    public class UnixSocketServiceListener : IServiceListener, IDisposable
    {
        private readonly UnixSocketListener _listener;

        private readonly LiveAppHandler _liveAppHandler;

        public UnixSocketServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, string path,
            bool quitOnConnectionLost)
        {
            _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, false);
            _listener = new UnixSocketListener(path, "Service", quitOnConnectionLost);
            _listener.OnConnectionOpen += Listener_OnConnectionOpen;
        }


        public void Dispose(bool killConnections)
        {
            // The listener is closed first, so no new connection reaches the handler while it
            // shuts down. The killConnections flag is passed on to the handler.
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


        protected virtual ITextMessageCommunication CreateCommunicationHandler(ICommunication socketCommunication)
        {
            return new TextLineStreamToMessageCommunication(socketCommunication);
        }

        private void Listener_OnConnectionOpen(ICommunication socketCommunication)
        {
            ITextMessageCommunication communicationHandler = CreateCommunicationHandler(socketCommunication);
            IDisposable disposable = _liveAppHandler.CreateLiveApp(communicationHandler);
            // A null result means no live app took the connection, so the raw socket communication
            // is closed here.
            if (disposable == null)
            {
                ((IDisposable)socketCommunication).Dispose();
            }
        }
    }
}
