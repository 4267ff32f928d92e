/*
 * Starts the macOS client: initializes AppKit, parses the command-line arguments into run options,
 * builds the normal client application from them, sets up logging at the requested level, logs a
 * start message and returns the application's run result as the process exit code.
 */
using System.Collections.Generic;
using AppKit;

namespace Cyverix.OsxClient
{
	class MainClass
	{
		public static int Main(string[] args)
		{
			NSApplication.Init();

			return RunAsRegular(args);
		}

		static int RunAsRegular(IEnumerable<string> args)
		{
			var options = new Application.RunOptions(args);

			return RunShared(new Application.ClientApplication(options), "Running as Normal Application", options);
		}

		static int RunAsProxy(IEnumerable<string> args)
		{
			var options = new Application.RunOptions(args);

			return RunShared(new Application.ProxyApplication(options), "Running as Proxy Application", options);

		}

		static int RunShared(Application.MacOSApplication application, string startString, Application.RunOptions options)
		{
			// Logging is set up before the level is applied and before the first message is
			// written.
			application.SetupLog();
			Shared.Debug.Log.Level = options.LogLevel;
			Shared.Debug.Log.Info(startString);

			return application.Run();
		}
	}
}
