/*
 * Reads an INI configuration file and looks up its values by section and key, with static names
 * for the sections and keys that callers use. The constructor only checks that the file exists.
 * Reload parses the file and must run before Read or ReadInt, because the parsed data stays null
 * until then. Each Reload also resets the global log level from the Settings section.
 */
using System;
using System.IO;
using IniParser;
using IniParser.Model;
using Shared.Debug;

namespace Cyverix.LinuxClient.Shared
{
    public class FileConfigurator
    {
        public static readonly string SettingsSectionIdentifier = "Settings";

        public static readonly string LogLevelIdentifier = "LogLevel";

        public static readonly string RunScriptTimeOutIdentifier = "RunScriptTimeout";

        public static readonly string CredentialsSectionIdentifier = "Credentials";

        public static readonly string ControllerUrlIdentifier = "ControllerUrl";

        public static readonly string UsernameIdentifier = "Username";

        public static readonly string PasswordIdentifier = "Password";

        public static readonly string PasswordScriptPathIdentifier = "PasswordScriptPath";

        public static readonly string AuthenticationCertificatePathIdentifier = "AuthenticationCertificatePath";

        public static readonly string AuthenticationCertificatePasswordIdentifier = "AuthenticationCertificatePassword";

        public static readonly string IsConnectorIdentifier = "IsConnector";

        /// <summary>
        /// Replaced as a whole on each Reload, and null before the first one.
        /// </summary>
        private IniData _data;

        private readonly string _configPath;

        public FileConfigurator(string path)
        {
            if (!File.Exists(path))
            {
                Log.Fatal("Could not locate configuration file");
                throw new Exception("Could not locate configuration file");
            }

            _configPath = path;
        }

        public void Reload()
        {
            FileIniDataParser fileIniDataParser = new FileIniDataParser();
            _data = fileIniDataParser.ReadFile(_configPath);
            ConfigureLogLevel();
        }

        private void ConfigureLogLevel()
        {
            string logLevelString = Read(SettingsSectionIdentifier, LogLevelIdentifier);
            // A missing or unparsable value, such as null or a name that is not a LogLevel member,
            // falls back to Info.
            if (!Enum.TryParse<LogLevel>(logLevelString, out var result))
            {
                result = LogLevel.Info;
            }

            Log.Level = result;
        }


        public string Read(string section, string key)
        {
            return _data[section][key];
        }

        public int ReadInt(string section, string key, int defaultValue)
        {
            string value = Read(section, key);
            // For example "30" yields 30, while an empty value or "abc" yields defaultValue.
            if (string.IsNullOrEmpty(value) || !int.TryParse(value, out var result))
            {
                return defaultValue;
            }

            return result;
        }
    }
}
