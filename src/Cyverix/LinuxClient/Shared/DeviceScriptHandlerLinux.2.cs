/*
 * Linux device script handler that passes null as the base constructor's second argument and sets
 * script file modes through a native chmod call.
 */
using Mono.Unix.Native;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;

namespace Cyverix.LinuxClient.Shared;

public class DeviceScriptHandlerLinux : DeviceScriptHandler
{
    public DeviceScriptHandlerLinux(ISettingsManager defaultsManager) 
        : base(defaultsManager, null)
    {
    }

    /// <summary>
    /// chmod replaces the whole mode, so any setuid, sticky or group/other write bits on the file
    /// are cleared.
    /// </summary>
    protected override void SetFilePermissions(string filePath)
    {
        // permissions: 744
        Syscall.chmod(filePath,
            FilePermissions.S_IRUSR |
            FilePermissions.S_IWUSR |
            FilePermissions.S_IXUSR |
            FilePermissions.S_IRGRP |
            FilePermissions.S_IROTH);
    }
}
