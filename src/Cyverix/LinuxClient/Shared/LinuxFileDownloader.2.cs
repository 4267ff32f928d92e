/*
 * File downloader that passes its destination to the base and turns on temporary directories.
 */
using Shared.Client.Logic.Components.AutoUpdate;

namespace Cyverix.LinuxClient.Shared
{
    public class LinuxFileDownloader : FileDownloader
    {
        public LinuxFileDownloader(string downloadDestinationPath) : base(downloadDestinationPath)

        {
            UsesTemporaryDirs = true;
        }
    }
}
