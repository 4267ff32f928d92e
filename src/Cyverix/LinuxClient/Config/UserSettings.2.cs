using System.Collections.Generic;
using Cyverix.LinuxClient.Resources;

namespace Cyverix.LinuxClient.Config;

/// <summary>
/// Settings file under Constants.ConfigDir, or $HOME/.config/evsatixsdp-service when that is empty.
/// There is no PostOpen override, so file permissions are left as they are.
/// </summary>
public class UserSettings : ConfigFile
{
    protected const string ConfigFileName = "user.settings";
    protected const string DefaultConfigFilePath = ".config";
    protected const string DefaultConfigFileDir = "evsatixsdp-service";

    public UserSettings(Dictionary<string, string> defaultKeys = null) : base(ConfigFileName,
        GetFilePath(DefaultConfigFilePath, DefaultConfigFileDir, Constants.ConfigDir), defaultKeys)
    {
    }
}
