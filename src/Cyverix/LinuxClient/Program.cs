/*
 * Parses the command-line options, builds the global logger from the stored settings and the
 * flags, and then runs the application context until it returns. RunProgram opens the settings
 * store and picks the log level. It combines the file, console and syslog sinks into one composite
 * logger and sets it as the Log target before the context is created. A parse failure yields exit
 * code -1 and a completed run yields 0.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using CommandLine;
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.Resources;
using Cyverix.LinuxClient.Shared;

using Log = Shared.Debug.Log;
using Task = System.Threading.Tasks.Task;

namespace Cyverix.LinuxClient;

internal static class Program
{
    private static async Task Main(string[] args) => Environment.ExitCode = await Parser.Default.ParseArguments<Options>(args)
        .MapResult(RunProgram,
            _ => Task.FromResult(-1));

    private static async Task<int> RunProgram(Options options)
    {
        var cfg = new ApplicationSettings(null);
        cfg.Open();
        SettingsManager settings = new(cfg);
        var logLevel = settings.LogLevel;
        // The --loglevel value is matched against the LogLevel enum ignoring case. When the option
        // is absent (null) or not recognised, parsing fails and the level stored in the settings
        // is used.
        var logLevelParsed = Enum.TryParse(options.LogLevel, true, out global::Shared.Debug.LogLevel parsedLogLevel);
        var loggingLevel = logLevelParsed ? parsedLogLevel : logLevel;
        var loggers = new global::Shared.Debug.CompositeLogger([]);
        
        if (settings.IsLogToFile)
        {
            var fileLogger = new global::Shared.Debug.FileLog("/var/log/evsatix-headless", "headless");
            // A service run logs under /var/log. Any run that is not a service, or any connector
            // run even with --service, logs to the home directory instead.
            if (!options.RunAsService || options.RunAsConnector)
            {
                // If runned from GUI, then log to homedir
                fileLogger = new global::Shared.Debug.FileLog(Path.Combine(Constants.HomeDir, ".evsatix", "log"), "log");
            }
            loggers.Add(fileLogger);
        }
        
        if (settings.IsLogToConsole)
        {
            // A valid true/false in EVSATIX_LOG_TIMESTAMPS decides timestamps; otherwise
            // timestamps are shown only when not running as a service.
            loggers.Add(Boolean.TryParse(Environment.GetEnvironmentVariable(global::Shared.Unix.Headless.HeadlessConstants.LogTimestamps), out var useTimestamps)
                ? new global::Shared.Debug.ConsoleLog(useTimestamps, false)
                : new global::Shared.Debug.ConsoleLog(!options.RunAsService, false));
        }

        // Syslog is added only for non-service runs, even when the settings enable it.
        if (options.RunAsService == false && settings.IsLogToSyslog)
        {
            loggers.Add(new global::Shared.Debug.Linux.SysLog("evsatix-sdp"));
        }
        
        Log.Logger = loggers;
        Log.Level = loggingLevel;

        if (settings.FirstStart)
        {
            settings.FirstStart = false;
        }
        
        
        ApplicationContext context = new(settings, cfg, options.RunAsService, options.RunAsConnector, options.ConfigFilePath, options.VpnServiceSocketPath, options.UseWebSocket);
        await context.Start();
        // The loggers are disposed only after context.Start completes, so every sink stays open
        // for the whole run.
        loggers.Dispose();
        return 0;
    }

    internal class Options
    {
        [Option('l', "loglevel", Required = false, Default = null, HelpText = "Specify log level")]
        public string LogLevel { get; set; }

        [Option('s', "service", Required = false, Default = false, HelpText = "Run as headless")]
        public bool RunAsService { get; set; }

        [Option('c', "connector", Required = false, Default = false, Hidden = true)]
        public bool RunAsConnector { get; set; }

        [Option('f', "config", Required = false, Default = "/etc/evsatix.conf", HelpText = "Path to headless config file")]
        public string ConfigFilePath { get; set; }
        
        public bool UseWebSocket { get; set; }

        [Option('t', "tun", Required = false, Default = "/var/run/.evsatix.driver.socket", HelpText = "Socket path to vpn service")]
        public string VpnServiceSocketPath { get; set; }
    }
}
