// Stand-in for the SDP client core's application, UI link and service parts (Shared.Client.*).
// No sign-in is made: the client reads its controller, user, certificates and driver link at
// start and answers every line from a UI with one status line built from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Service.Interfaces;

namespace Shared.Client.App.Configuration
{
	public class AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
	{
		public ISettingsManager SettingsManager { get; } = settingsManager;
		public ISecureStorage SecureStorage { get; } = secureStorage;
		public IShortcutHandler ShortcutHandler { get; set; }
		public ISystemInformationProvider SystemInformationProvider { get; set; }
		public DefaultOnDemandClaimProvider DemandClaimProvider { get; set; }
		public DeviceScriptHandler DeviceScriptHandler { get; set; }
		public Fido2Handler Fido2Handler { get; set; }
		public object PlatformTools { get; set; }
	}
}

namespace Shared.Client.App
{
	public enum ClientType
	{
		Undefined,
		Service,
		Connector
	}

	public class App(LogicFactory logicFactory, IServiceListenerFactory listenerFactory) : IAsyncDisposable
	{
		private IServiceListener _listener;

		public static void RegisterAppExceptionHandler()
		{
			AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Fatal($"Unhandled exception: {e.ExceptionObject}");
		}

		/// <summary>
		/// Returns when the listener shuts down (the UI left) or on SIGINT or SIGTERM.
		/// </summary>
		public async Task RunUntilExit()
		{
			var exit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			using var signals = ExitSignals.Register(exit);
			_listener = listenerFactory.CreateServiceListener();
			_listener.OnShutdown += () => exit.TrySetResult();
			logicFactory.StartClient();
			_listener.Start();
			await exit.Task;
			Log.Info("Stopping.");
		}

		public ValueTask DisposeAsync()
		{
			_listener?.Dispose();
			return ValueTask.CompletedTask;
		}
	}

	internal static class ExitSignals
	{
		public static IDisposable Register(TaskCompletionSource exit)
		{
			Action<PosixSignalContext> handler = context =>
			{
				context.Cancel = true;
				Log.Info($"Received {context.Signal}.");
				exit.TrySetResult();
			};
			var registrations = new List<IDisposable>
			{
				PosixSignalRegistration.Create(PosixSignal.SIGINT, handler),
				PosixSignalRegistration.Create(PosixSignal.SIGTERM, handler)
			};
			return new Disposables(registrations);
		}

		private class Disposables(List<IDisposable> items) : IDisposable
		{
			public void Dispose() => items.ForEach(item => item.Dispose());
		}
	}
}

namespace Shared.Client.App.Connection
{
	/// <summary>
	/// Keeps the live UI connections; one at a time unless multiple are allowed.
	/// </summary>
	public class LiveAppHandler(EmpowerLiveAppFactory factory, bool quitOnConnectionLost, Action onShutdown, bool allowMultipleConnections)
	{
		private readonly List<LiveApp> _liveApps = new();

		public IDisposable CreateLiveApp(ITextMessageCommunication communication)
		{
			LiveApp liveApp;
			lock (_liveApps)
			{
				if (_liveApps.Count > 0 && !allowMultipleConnections)
				{
					Log.Warn("A UI is already connected; refusing another connection.");
					return null;
				}
				liveApp = factory.Create(communication);
				_liveApps.Add(liveApp);
			}
			liveApp.Closed += () => OnClosed(liveApp);
			liveApp.Start();
			return liveApp;
		}

		public Task<bool> PingAsync(int timeoutMilliseconds)
		{
			lock (_liveApps)
			{
				return Task.FromResult(_liveApps.Count > 0);
			}
		}

		public void Dispose(bool killConnections)
		{
			if (!killConnections)
			{
				return;
			}
			lock (_liveApps)
			{
				_liveApps.ForEach(app => app.Dispose());
			}
		}

		private void OnClosed(LiveApp liveApp)
		{
			lock (_liveApps)
			{
				_liveApps.Remove(liveApp);
			}
			Log.Info("UI connection closed.");
			if (quitOnConnectionLost)
			{
				onShutdown();
			}
		}
	}

	/// <summary>
	/// One UI connection: each line received is answered with the client's status line.
	/// </summary>
	public class LiveApp(ITextMessageCommunication communication, IStatusProvider statusProvider) : IDisposable
	{
		public event Action Closed;

		public void Start()
		{
			new Thread(() =>
			{
				try
				{
					while (communication.Receive() != null)
					{
						communication.Send(statusProvider.Status);
					}
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
					Log.Debug($"UI connection failed: {e.Message}");
				}
				communication.Dispose();
				Closed?.Invoke();
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			communication.Dispose();
		}
	}
}

namespace Shared.Client.Logic.Factory
{
	public interface IStatusProvider
	{
		string Status { get; }
	}

	public class EmpowerLiveAppFactory(IStatusProvider statusProvider)
	{
		public LiveApp Create(ITextMessageCommunication communication) => new(communication, statusProvider);
	}

	public class LogicFactory
	{
		private readonly SdpClient _client;

		public LogicFactory(AppConfiguration appConfiguration, ITextCommunicationFactory vpnFactory, VersionUpdateLogic updateLogic, ClientType clientType)
		{
			_client = new SdpClient(appConfiguration, vpnFactory, clientType);
			EmpowerLiveAppFactory = new EmpowerLiveAppFactory(_client);
		}

		public IStatusProvider StatusProvider => _client;

		public EmpowerLiveAppFactory EmpowerLiveAppFactory { get; }

		public void StartClient() => _client.Start();
	}

	/// <summary>
	/// Reads the controller URL, the user, the authentication certificates and the driver link at
	/// start; makes no sign-in.
	/// </summary>
	internal class SdpClient(AppConfiguration configuration, ITextCommunicationFactory vpnFactory, ClientType clientType) : IStatusProvider
	{
		private string _controller;
		private string _user;
		private string _certificates;
		private ITextMessageCommunication _driver;

		public void Start()
		{
			Log.Info($"Starting client of type {clientType}.");
			_controller = configuration.SettingsManager.ControllerUrl?.ToString();
			var configurator = configuration.SettingsManager as IConfiguratorManager;
			try
			{
				_user = (configurator != null ? configurator.GetCredentials() : configuration.SecureStorage.FetchCredentials())?.Username;
			}
			catch (Exception e)
			{
				Log.Error($"Could not read the credentials: {e.Message}");
			}
			try
			{
				var certificates = configurator != null
					? new List<SecureCertificate> { configurator.GetAuthenticationCert() }.FindAll(certificate => certificate != null)
					: configuration.SecureStorage.FetchAuthenticationCertificates();
				_certificates = string.Join(",", certificates.ConvertAll(certificate => certificate.Name));
			}
			catch (Exception e)
			{
				Log.Error($"Could not read the authentication certificates: {e.Message}");
			}
			try
			{
				_driver = vpnFactory.Create();
				Log.Info("Connected to the driver.");
			}
			catch (Exception e)
			{
				Log.Error($"Could not connect to the driver: {e.Message}");
			}
		}

		public string Status => $"Disconnected controller={_controller} user={_user} certificate={_certificates} driver={(_driver != null ? "connected" : "disconnected")}";
	}
}

namespace Shared.Client.Service
{
	public interface IServiceListener : IDisposable
	{
		event Action OnShutdown;

		void Start();
	}

	public interface IServiceListenerFactory
	{
		IServiceListener CreateServiceListener();
	}

	public static class ServiceListenerFactoryExtensions
	{
		/// <summary>
		/// Nothing in this client sets useWebSocket, so the factory given is handed back.
		/// </summary>
		public static IServiceListenerFactory WithDebugWebsocketOverride(this IServiceListenerFactory factory, bool useWebSocket, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory) => factory;
	}

	/// <summary>
	/// The headless service: a communication server in the working directory whose connections
	/// are answered with the status line, until SIGINT or SIGTERM.
	/// </summary>
	public class ServiceApp(IStatusProvider statusProvider, IServiceServerCommunicationFactory communicationFactory, IConfiguratorManager configurator, object platformTools, LogicFactory clientFactory, string workingDirectory) : IAsyncDisposable
	{
		private ICommunicationServer _server;

		public async Task StartService(bool start)
		{
			var exit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			using var signals = App.ExitSignals.Register(exit);
			Directory.CreateDirectory(workingDirectory);
			var liveApps = new EmpowerLiveAppFactory(statusProvider);
			clientFactory.StartClient();
			_server = communicationFactory.Create(workingDirectory, start);
			_server.OnConnectionOpen += communication => liveApps.Create(new TextLineStreamToMessageCommunication(communication)).Start();
			await exit.Task;
			Log.Info("Service stopping.");
		}

		public ValueTask DisposeAsync()
		{
			_server?.Dispose();
			return ValueTask.CompletedTask;
		}
	}
}
