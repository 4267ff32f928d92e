/*
 * Starts the GUI client service. It wires secure storage, a UI action center, the macOS update
 * logic and platform providers into an AppConfiguration. It then builds a LogicFactory that
 * reaches the driver over a Unix socket. If a pending update starts, Run returns 99 before any
 * listener is opened. Otherwise the app serves either a per-user Unix socket or a local port, as
 * RunOptions chooses, until it exits. A background thread disposes it on SIGINT.
 */
using System;
using Mono.Unix;
using Mono.Unix.Native;
using System.IO;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.Logic;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.FIDO2;
using Shared.UnixSocket;
using Cyverix.OsxClient.Shared;
using Cyverix.OsxClient.TrustedNetwork;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.DeviceClaims;

namespace Cyverix.OsxClient.Application
{
    public class ClientApplication : MacOSApplication
    {
        private readonly RunOptions _runOptions;

        public ClientApplication(RunOptions options)
        {
            _runOptions = options;
        }

        /// <summary>
        /// The file log goes to $HOME/.evsatixsdp/log under the name "log". ProxyApplication uses
        /// "lite" in the same folder, so the two apps keep separate files. Path.Combine throws
        /// ArgumentNullException if HOME is unset.
        /// </summary>
        public override void SetupLog()
        {
            // setup our main logger
            Log.Logger = new CompositeLogger(
                new ConsoleLog(true),
                new AslLog(),
                new FileLog(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "log"), "log")
            );
        }

        public override int Run()
        {
            ISecureStorage secureStorage = new SecureStorage();

            ActionCenter uiActionCenter = new ActionCenter(new BasicShortcutHandler(), ClientType.Gui);
            var autoUpdateLogic = new MacVersionUpdateLogic(_settingsManager);

            AppConfiguration appConfiguration = new AppConfiguration(
                _settingsManager,
                secureStorage)
            {
                SystemInformationProvider = new SystemInfo(),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandlerOsx(_settingsManager),
                FIDO2Communication = new FIDO2OverUSBCommunication(),
                TrustedNetworkChecker = new MacOSTrustedNetworkChecker(),
            };

            // The driver connection uses the timeout that DefaultsManager built from user
            // settings.
            var socketFactory = new UnixSocketClientFactory("/var/run/.evsatix.driver.socket", _settingsManager.TimeoutSettings.ConnectionTimeout);
            LogicFactory logicFactory = new LogicFactory(
                appConfiguration,
                socketFactory,
                uiActionCenter,
                autoUpdateLogic);

            // The path embeds the real user id, so each user gets a separate socket; for example,
            // uid 501 gives /tmp/evsatix.service.501.sock.
            var communicationSocket = $"/tmp/evsatix.service.{Syscall.getuid()}.sock";

            IServiceListenerFactory listenerFactory;
            ErrorMessage error = default;
            // StartUpdating runs only when an update is pending, and its error is not used
            // afterwards.
            if (autoUpdateLogic.HasPendingVersionUpdate() && autoUpdateLogic.StartUpdating(out error))
            {
                return 99;
            }

            if (!_runOptions.Websocket)
            {
                listenerFactory = new UnixSocketServiceListenerFactory(communicationSocket, true, uiActionCenter);
            }
            else
            {
                listenerFactory = new LocalServiceListenerFactory(29000, false, uiActionCenter);
            }


            using (App app = new App(logicFactory, listenerFactory))
            {
                // WaitAny blocks this thread until SIGINT, then it disposes the app while
                // RunUntilExit runs on the calling thread. As a background thread, it does not
                // keep the process alive after Run returns.
                new System.Threading.Thread(() =>
                {
                    UnixSignal.WaitAny(new[]
                    {
                        new UnixSignal(Signum.SIGINT),
                    });
                    app.Dispose();
                })
                {IsBackground = true}.Start();
                app.RunUntilExit();
            }

            Log.Info("Service stopped");

            return 0;
        }
    }
}
