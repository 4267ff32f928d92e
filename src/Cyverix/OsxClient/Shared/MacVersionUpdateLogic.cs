/*
 * Starts a macOS client update by moving the newest downloaded installer from the temporary folder
 * into the destination folder, and checks an installer's code signature with spctl. StartUpdating
 * clears the pending-update flag on success and on every handled failure, and reports failure
 * through an error message.
 */
using System;
using System.IO;
using Mono.Unix.Native;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;

namespace Cyverix.OsxClient.Shared
{
    public class MacVersionUpdateLogic : VersionUpdateLogic
    {
        private readonly string _installerDownloadDestinationPath;

        public MacVersionUpdateLogic(DefaultsManager defaultsManager)
        : base(defaultsManager,
            defaultsManager.InstallerDownloadTemporaryPath,
            new MacFileDownloader(defaultsManager.InstallerDownloadTemporaryPath))
        {
            _installerDownloadDestinationPath = defaultsManager.InstallerDownloadDestinationPath;
        }

        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            try
            {
                FileInfo[] files = new DirectoryInfo(InstallerDownloadTempPath).GetFiles("*.*");
                string filename = "";
                DateTime time = DateTime.MinValue;
            
                // Find the latest update file, resilient to multiple leftovers
                foreach (FileInfo fileInfo in files)
                {
                    // Strict comparison: among files with equal write times the first one listed
                    // wins; e.g. leftovers from 10:00 and 10:05 give the 10:05 file.
                    if (fileInfo.LastWriteTime > time)
                    {
                        time = fileInfo.LastWriteTime;
                        filename = fileInfo.ToString();
                    }
                }

                if (!String.IsNullOrEmpty(filename))
                {
                    // Only the parent of the destination path is created; the destination path
                    // itself is joined with the file name below as a folder.
                    var destinationFolder = Directory.GetParent(_installerDownloadDestinationPath);
                    if (!destinationFolder.Exists)
                    {
                        destinationFolder.Create();
                        Syscall.chmod(destinationFolder.FullName,
                                      FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IXGRP |
                                      FilePermissions.S_IROTH | FilePermissions.S_IXOTH);
                    }

                    var destinationPath = System.IO.Path.Combine(_installerDownloadDestinationPath, Path.GetFileName(filename));
                    // File.Move throws IOException when the target already exists, which lands in
                    // the catch below and returns false.
                    File.Move(filename, destinationPath);
                    SettingsManager.HasPendingVersionUpdate = false;
                    errorMessage = null;
                    return true;
                }

                Log.Warn("Download file has gone, unable to start updating for now");
            }
            catch (IOException e)
            {
                Log.Error($"Error while starting update: {e.Message}");
            }

            SettingsManager.HasPendingVersionUpdate = false;
            errorMessage = new ErrorMessage(DisplayMessages.ClientUpdateStartError);
            return false;
        }

        protected override bool VerifyInstaller(string filePath)
        {
            // Paths with quotes, $, backtick or backslash are refused because the path is pasted
            // inside double quotes in the shell command below, where these could end or expand it;
            // a null path passes this check.
            if (filePath != null && filePath.IndexOfAny(new[] { '\'', '"', '$', '`', '\\' }) >= 0)
            {
                return false;
            }
            var output = ConsoleExecutor.Execute("/bin/sh", "-c 'spctl -a -t open --context context:primary-signature -vvvv \"" + filePath + "\" 2>&1 | awk \"/origin/{print $2}\"'");
            // Only one exact signing-identity line, the origin field printed by awk, counts as
            // verified; any other output returns false.
            return output == "origin=Developer ID Application: ELDEMEX TECHNOLOGIES, INC. (786P3GHDF5)";
        }
    }
}
