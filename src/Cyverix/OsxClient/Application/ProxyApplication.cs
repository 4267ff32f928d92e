/*
 * Starts the proxy variant of the client service. Logging goes to the console, the system log and
 * a "lite" file. The logic runs over a local proxy VPN device built with LogicFactory.Proxy, not
 * over the driver socket. It has no trusted-network checker and uses a null update logic, yet
 * keeps the same pending-update check and exit code 99. It always listens on the per-user Unix
 * socket and ignores the websocket option, and a background thread disposes the app on SIGINT.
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
using Shared.Proxy;
using Shared.Proxy.Vpn;
using Shared.UnixSocket;
using Cyverix.OsxClient.Proxy;
using Cyverix.OsxClient.Shared;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;

namespace Cyverix.OsxClient.Application
{
    public class ProxyApplication : MacOSApplication
    {
        private readonly RunOptions _runOptions;

        public ProxyApplication(RunOptions options)
        {
            _runOptions = options;
        }

        public override void SetupLog()
        {
            // setup our main logger
            Log.Logger = new CompositeLogger(
                new ConsoleLog(true),
                new AslLog(),
                new FileLog(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "log"), "lite")
            );
        }

        public override int Run()
        {
            ISecureStorage secureStorage = new SecureStorage();

            ActionCenter uiActionCenter = new ActionCenter(new BasicShortcutHandler(), ClientType.Proxy);
            var autoUpdateLogic = new NullVersionUpdateLogic();
            var proxyVpnDevice = new ProxyVpnDevice(new MacOSProxyAutoConfig(), "localhost", (ushort)3128, (ushort)3198, (sbyte)10);

            var appConfiguration = new AppConfiguration(
                _settingsManager,
                secureStorage)
            {
                SystemInformationProvider = new SystemInfo(),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandlerOsx(_settingsManager),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };

            LogicFactory logicFactory = LogicFactory.Proxy(
                appConfiguration,
                new ProxyVpnDriver(proxyVpnDevice),
                uiActionCenter,
                autoUpdateLogic);

            // This is the same per-user socket path ClientApplication uses; for example, uid 501
            // gives /tmp/evsatix.service.501.sock.
            var communicationSocket = $"/tmp/evsatix.service.{Syscall.getuid()}.sock";

            ErrorMessage error = default;
            // The result here rests on NullVersionUpdateLogic. If it does start an update, Run
            // returns 99 before the listener exists.
            if (autoUpdateLogic.HasPendingVersionUpdate() && autoUpdateLogic.StartUpdating(out error))
            {
                return 99;
            }

            var listenerFactory = new UnixSocketServiceListenerFactory(communicationSocket, true, uiActionCenter);

            using (App app = new App(logicFactory, listenerFactory))
            {
                // SIGINT wakes this background thread, which disposes the app while RunUntilExit
                // runs on the calling thread.
                new System.Threading.Thread(() =>
                {
                    UnixSignal.WaitAny(new[]
                    {
                        new UnixSignal(Signum.SIGINT),
                    });
                    app.Dispose();
                })
                { IsBackground = true }.Start();
                app.RunUntilExit();
            }

            Log.Info("Service stopped");

            return 0;
        }
    }
}
