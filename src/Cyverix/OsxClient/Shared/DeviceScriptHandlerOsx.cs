/*
 * Sets device script file permissions on macOS for the shared script handler through the chmod
 * system call.
 */
using Mono.Unix.Native;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;

namespace Cyverix.OsxClient.Shared
{
    public class DeviceScriptHandlerOsx : DeviceScriptHandler
    {
        public DeviceScriptHandlerOsx(ISettingsManager settingsManager) : base(settingsManager)
        {
        }

        protected override void SetFilePermissions(string filePath)
        {
            // Mode 0744: only the owner may write or execute.
            Syscall.chmod(filePath, FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IROTH);
        }
    }
}
