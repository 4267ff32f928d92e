/*
 * Sets the permissions of files the base device script handler writes through a direct chmod call,
 * which gives the owner full access and group and others read-only.
 */
using Mono.Unix.Native;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Debug;

namespace Cyverix.LinuxClient.Shared;

public class DeviceScriptHandlerLinux(ISettingsManager defaultsManager)
    : DeviceScriptHandler(defaultsManager, null)
{
    protected override void SetFilePermissions(string filePath)
    {
        Syscall.chmod(filePath, FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IROTH);
    }
}
