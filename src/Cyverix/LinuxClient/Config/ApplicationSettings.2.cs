/*
 * Binds the settings store to application.data in the directory GetFilePath picks from
 * Constants.DataDir or the home default. It overrides PostOpen to set the file to owner read and
 * write only. Open and SetValue call PostOpen after saving, so this mode is set again after each
 * of those writes.
 */
using System.Collections.Generic;
using Mono.Unix.Native;
using Cyverix.LinuxClient.Resources;

namespace Cyverix.LinuxClient.Config;

/// <summary>
/// Settings file under Constants.DataDir, or under $HOME/.local/share/evsatixsdp-service when that
/// is empty.
/// </summary>
public class ApplicationSettings : ConfigFile
{
    protected const string ConfigFileName = "application.data";
    protected const string DefaultConfigFilePath = ".local/share";
    protected const string DefaultConfigFileDir = "evsatixsdp-service";

    public ApplicationSettings(Dictionary<string, string> defaultKeys = null) : base(ConfigFileName,
        GetFilePath(DefaultConfigFilePath, DefaultConfigFileDir, Constants.DataDir), defaultKeys)
    {
    }

    protected override void PostOpen(System.Configuration.Configuration configurationFile)
    {
        const FilePermissions permissions = FilePermissions.S_IRUSR | FilePermissions.S_IWUSR;
        Syscall.chmod(configurationFile.FilePath, permissions);
    }
}
