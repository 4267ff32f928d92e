using System.Collections.Generic;
using Cyverix.LinuxClient.Resources;

namespace Cyverix.LinuxClient.Config;

/// <summary>
///     Manages client-side user settings, should not be shared between service and client
/// </summary>
/// <remarks>
///     Creates a settings configuration file, in the given directory or in $HOME/.config/ if not.
/// </remarks>
public class UserSettings(Dictionary<string, string>? defaultKeys = null)
    : ConfigFile(ConfigFileName, GetFilePath(DefaultConfigFilePath, DefaultConfigFileDir, Constants.ConfigDir),
        defaultKeys)
{
    /// <summary>
    /// The file is ConfigDir/evsatixsdp-service/user.settings when ConfigDir is non-empty, else
    /// $HOME/.config/evsatixsdp-service/user.settings.
    /// </summary>
    protected const string ConfigFileName = "user.settings";
    protected const string DefaultConfigFilePath = ".config";
    protected const string DefaultConfigFileDir = "evsatixsdp-service";
}
