/*
 * Lets the shared file downloader set folder permissions on macOS through the chmod system call.
 */
using Mono.Unix.Native;
using Shared.Client.Logic.Components.AutoUpdate;

namespace Cyverix.OsxClient.Shared
{
    public class MacFileDownloader : FileDownloader
    {
        public MacFileDownloader(string downloadDestinationPath) : base(downloadDestinationPath)
        {
        }

        public override void SetFolderPermission(string path)
        {
            // Mode 0755: owner full access, others may only read and enter.
            Syscall.chmod(path, FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IXGRP |
                                FilePermissions.S_IROTH | FilePermissions.S_IXOTH);
        }
    }
}
