/*
 * Turns command-line arguments into the websocket flag and a log level, matching flag names
 * case-insensitively; a later occurrence overrides an earlier one.
 */
using System;
using System.Collections.Generic;
using Shared.Debug;

namespace Cyverix.OsxClient.Application
{
    public class RunOptions
    {
        /// <summary>
        /// Parses everything we need from an args array
        /// </summary>
        public RunOptions(IEnumerable<string> args)
        {
            LogLevel = LogLevel.Debug;
            Websocket = false;

            // A null args array keeps the defaults: Debug level and no websocket.
            if (args == null)
            {
                return;
            }

            List<string> arguments = new List<string>(args);

            for (int i = 0; i < arguments.Count; i++)
            {
                string arg = arguments[i].ToLower();

                if (arg == "-w" || arg == "--websocket")
                {
                    Websocket = true;
                }

                if (arg == "-l" || arg == "--loglevel")
                {
                    // The value is read only when another argument follows. It is not skipped, so
                    // it is also checked as a flag: "-l -w" fails to parse "-w", sets Debug, and
                    // then "-w" turns on Websocket.
                    if (i < arguments.Count - 1)
                    {
                        string name = arguments[i + 1];
                        LogLevel = Enum.TryParse(name, true, out LogLevel logLevel) ? logLevel : LogLevel.Debug;
                    }
                }
            }
        }

        public LogLevel LogLevel { get; private set; }

        public bool Websocket { get; private set; }
    }
}
