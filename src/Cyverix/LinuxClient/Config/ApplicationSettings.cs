/*
 * Persists application settings in a file named by ConfigFileName, at a path built from the
 * default location, directory name and data directory constant. After the base class opens the
 * file, PostOpen limits its permissions to the owner.
 */
using Mono.Unix.Native;
using System.Collections.Generic;
using System.Configuration;
using Cyverix.LinuxClient.Resources;

namespace Cyverix.LinuxClient.Config
{
    public class ApplicationSettings : ConfigFile
    {
        protected const string ConfigFileName = "application.data";
        protected const string DefaultConfigFilePath = ".local/share";
        protected const string DefaultConfigFileDir = "evsatixsdp-service";

        public ApplicationSettings(Dictionary<string, string> defaultKeys = null) : base(ConfigFileName, GetFilePath(DefaultConfigFilePath, DefaultConfigFileDir, Constants.DataDir), defaultKeys) { }

        protected override void PostOpen(System.Configuration.Configuration configurationFile)
        {
            // Owner read and write only (mode 0600), so group and other users get no access to the
            // file.
            var filePermissions = FilePermissions.S_IRUSR | FilePermissions.S_IWUSR;

            Syscall.chmod(configurationFile.FilePath, filePermissions);
        }
    }
}
