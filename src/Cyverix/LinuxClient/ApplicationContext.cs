/*
 * Starts the Linux client in one of two modes chosen by the runAsService flag. In service mode it
 * loads a configuration file, builds settings, secure storage and a LogicFactory from it, and
 * hosts a ServiceApp in a fixed working directory. Otherwise it builds the same kind of factory
 * from the supplied SettingsManager, adds PKCS and FIDO2 support, and runs an App that listens on
 * a per-user Unix socket. Both modes pass the VPN socket path to a UnixSocketClientFactory. Both
 * dispose the running object after it stops or throws.
 */
using System.Threading.Tasks;
using Mono.Unix.Native;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.FIDO2;
using Shared.Pkcs;
using Shared.Service.Interfaces;
using Shared.Unix;
using Shared.Unix.Headless;
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.Shared;
using Cyverix.LinuxClient.Shared.Service;
using Cyverix.OsxClient.Shared;

namespace Cyverix.LinuxClient;

public class ApplicationContext
{
	private readonly ApplicationSettings _applicationSettings;

	private readonly SettingsManager _settingsManager;

	/// <summary>
	/// Selects the branch in Start. _isConnector and _configFilePath are read only in service mode,
	/// while _settingsManager and _useWebsocket are read only in the other mode.
	/// </summary>
	private readonly bool _runAsService;

	private readonly bool _isConnector;

	private readonly string _configFilePath;

	private readonly string _vpnServiceSocketPath;

	private readonly bool _useWebsocket;

	private readonly string _serviceWorkingDirectory;

	public ApplicationContext(SettingsManager settingsManager, ApplicationSettings applicationSettings, bool runAsService, bool isConnector, string configFilePath, string vpnServiceSocketPath, bool useWebsocket)
	{
		_settingsManager = settingsManager;
		_applicationSettings = applicationSettings;
		_runAsService = runAsService;
		_isConnector = isConnector;
		_configFilePath = configFilePath;
		_vpnServiceSocketPath = vpnServiceSocketPath;
		_useWebsocket = useWebsocket;
		// Fixed rather than passed in, and only the service-mode ServiceApp receives it.
		_serviceWorkingDirectory = "/var/run/evsatix";
	}

	public async Task Start()
	{
		if (_runAsService)
		{
			FileConfigurator configFile = new FileConfigurator(_configFilePath);
			// Reload runs before the configurator is handed to the signal thread, the secure
			// storage and the settings manager, so all three are given the same instance after it
			// has been reloaded.
			configFile.Reload();
			SignalProcessThread.StartSignalProcessThread(configFile);
			ServiceSecureStorage secureStorage = new ServiceSecureStorage(_applicationSettings, configFile);
			ClientType clientType = ClientType.Service;
			// With the connector flag set, a service run passes ClientType.Connector instead of
			// Service to SystemInfo and LogicFactory.
			if (_isConnector)
			{
				clientType = ClientType.Connector;
			}
			LinuxServiceSettingsManager linuxServiceSettingsManager = new LinuxServiceSettingsManager(configFile, _applicationSettings);
			// The connection timeout here comes from the settings built from the config file, not
			// from the SettingsManager passed to the constructor.
			UnixSocketClientFactory vpnFactory = new UnixSocketClientFactory(_vpnServiceSocketPath, linuxServiceSettingsManager.TimeoutSettings.ConnectionTimeout);
			AppConfiguration applicationConfiguration = new AppConfiguration(linuxServiceSettingsManager, secureStorage)
			{
				ShortcutHandler = new DummyShortcutHandler(),
				SystemInformationProvider = new SystemInfo(clientType),
				DemandClaimProvider = new OnDemandClaimProvider(),
				DeviceScriptHandler = new DeviceScriptHandlerLinux(linuxServiceSettingsManager)
			};
			// Service mode passes a NullVersionUpdateLogic where the other branch passes a
			// LinuxVersionUpdateLogic.
			LogicFactory logicFactory = new LogicFactory(applicationConfiguration, vpnFactory, new NullVersionUpdateLogic(), clientType);
			ServiceApp service = new ServiceApp(statusProvider: logicFactory.StatusProvider, communicationFactory: new ServerSocketCommunicationFactory(), configurator: linuxServiceSettingsManager, platformTools: applicationConfiguration.PlatformTools, clientFactory: logicFactory, workingDirectory: _serviceWorkingDirectory);
			try
			{
				// The finally block disposes the service whether StartService returns or throws.
				await service.StartService(true).ConfigureAwait(false);
			}
			finally
			{
				if (service != null)
				{
					await service.DisposeAsync();
				}
			}
		}
		else
		{
			PkcsManager pkcsManager = new PkcsManager(SettingsManager.PkcsLibrary);
			string camelCasedApplicationName = "EvsaTix";
			SecureStorage secureStorage = SecureStorage.Create(_settingsManager, _applicationSettings, camelCasedApplicationName, pkcsManager);
			UnixSocketClientFactory vpnFactory = new UnixSocketClientFactory(_vpnServiceSocketPath, _settingsManager.TimeoutSettings.ConnectionTimeout);
			AppConfiguration applicationConfiguration = new AppConfiguration(_settingsManager, secureStorage)
			{
				ShortcutHandler = new BasicShortcutHandler(),
				SystemInformationProvider = new SystemInfo(ClientType.Undefined),
				DemandClaimProvider = new OnDemandClaimProvider(),
				DeviceScriptHandler = new DeviceScriptHandlerLinux(_settingsManager),
				Fido2Handler = new Fido2Handler(new Fido2OverUsbCommunication())
			};
			LinuxVersionUpdateLogic versionUpdateLogic = new LinuxVersionUpdateLogic();
			LogicFactory logicFactory = new LogicFactory(applicationConfiguration, vpnFactory, versionUpdateLogic, ClientType.Undefined);
			// The socket path is keyed by the calling user's uid, so a process running as uid 1000
			// listens on /run/user/1000/evsatix.service.sock.
			string uidSocketFileName = $"/run/user/{Syscall.getuid()}/evsatix.service.sock";
			// The websocket override receives the same EmpowerLiveAppFactory as the Unix socket
			// listener, and _useWebsocket decides whether it applies.
			IServiceListenerFactory serviceListenerFactory = new UnixSocketServiceListenerFactory(uidSocketFileName, true, logicFactory.EmpowerLiveAppFactory).WithDebugWebsocketOverride(_useWebsocket, false, logicFactory.EmpowerLiveAppFactory);
			App.RegisterAppExceptionHandler();
			App service = new App(logicFactory, serviceListenerFactory);
			try
			{
				await service.RunUntilExit().ConfigureAwait(false);
			}
			finally
			{
				if (service != null)
				{
					await service.DisposeAsync();
				}
			}
		}
	}
}
