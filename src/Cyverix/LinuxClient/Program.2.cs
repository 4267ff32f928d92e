/*
 * Parses command-line options with CommandLineParser, builds the process-wide logger, then runs
 * the application context until its Start task completes. RunProgram opens the application
 * settings and wraps them in a settings manager. That manager decides which log sinks are added,
 * while the command-line level can override its configured level. The composite logger is
 * installed in Log before the first-start flag is cleared and the context is created, so
 * everything later logs through it. The logger is disposed and 0 returned only after Start
 * finishes.
 */
using CommandLine;
using Shared.Debug;
using Shared.Debug.Linux;
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.Shared;

namespace Cyverix.LinuxClient;

internal static class Program
{
    internal class Options
    {
        [Option('l', "loglevel", Required = false, Default = null, HelpText = "Specify log level")]
        public string? LogLevel { get; set; }

        [Option('s', "service", Required = false, Default = false, HelpText = "Run as headless")]
        public bool RunAsService { get; set; }

        [Option('c', "connector", Required = false, Default = false, Hidden =  true)]
        public bool RunAsConnector { get; set; }

        [Option('f', "config", Required = false, Default = "/etc/evsatix.conf", HelpText = "Path to headless config file")]
        public string? ConfigFilePath { get; set; }

        /// <summary>
        /// Has no Option attribute, so the parser never sets it and it keeps its false initializer.
        /// </summary>
        public bool UseWebSocket { get; set; } = false;

        [Option('t', "tun", Required = false, Default = "/var/run/.evsatix.driver.socket", HelpText = "Socket path to vpn service")]
        public string VpnServiceSocketPath { get; set; }
    }

    private static async Task Main(string[] args)
    {
        // A successful parse runs RunProgram and uses its result as the exit code; any parse error
        // yields -1 without running anything.
        Environment.ExitCode = await Parser.Default.ParseArguments<Options>(args).MapResult(RunProgram, _ => Task.FromResult(-1));
    }

    private static async Task<int> RunProgram(Options options)
    {
        var applicationSettings = new ApplicationSettings(null);
        applicationSettings.Open();

        var settingsManager = new SettingsManager(applicationSettings);
        var configLogLevel = settingsManager.LogLevel;
        // The parse ignores case and fails on null, so with no -l, or a name the enum lacks, the
        // configured level is used instead.
        var optionsLogLevel = Enum.TryParse(options.LogLevel, true, out LogLevel logLevel) ? logLevel : configLogLevel;

        var logger = new CompositeLogger();

        if (settingsManager.IsLogToFile)
        {
            var fileLog = new FileLog("/var/log/evsatix-headless", "headless");

            // Desktop and connector runs log under HOME, for example /home/u/.evsatix/log; only a
            // plain service run keeps the /var/log directory.
            if (!options.RunAsService || options.RunAsConnector)
            {
                var homePath = Environment.GetEnvironmentVariable("HOME")!;
                fileLog = new FileLog(Path.Combine(homePath, ".evsatix", "log"), "log");
            }

            logger.Add(fileLog);
        }

        if (settingsManager.IsLogToConsole)
        {
            // EVSATIX_LOG_TIMESTAMPS overrides the default only when it parses as "true" or
            // "false"; otherwise timestamps are on for desktop runs and off for the service.
            logger.Add(bool.TryParse(Environment.GetEnvironmentVariable("EVSATIX_LOG_TIMESTAMPS"), out var enableTimeStamps) 
                ? new ConsoleLog(enableTimeStamps, false)
                : new ConsoleLog(!options.RunAsService, false));
        }
        
        // Syslog is only added when not running as a service, even if the settings enable it.
        if (!options.RunAsService && settingsManager.IsLogToSyslog)
        {
            logger.Add(new SysLog("evsatix-sdp"));
        }
        
        Log.Logger = logger;
        Log.Level = optionsLogLevel;

        if (settingsManager.FirstStart)
        {
            settingsManager.FirstStart = false;
        }

        var applicationContext = new ApplicationContext(
            settingsManager,
            applicationSettings,
            options.RunAsService,
            options.RunAsConnector,
            options.ConfigFilePath,
            options.VpnServiceSocketPath,
            options.UseWebSocket
        );

        await applicationContext.Start();

        // Runs only once Start has completed, so sinks stay open for the application's whole
        // lifetime.
        logger.Dispose();

        return 0;
    }
}
