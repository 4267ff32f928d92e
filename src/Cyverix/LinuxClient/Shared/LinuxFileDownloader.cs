/*
 * Creates a file downloader whose base class is told to use temporary directories.
 */
using Shared.Client.Logic.Components.AutoUpdate;

namespace Cyverix.LinuxClient.Shared;
    
public class LinuxFileDownloader : FileDownloader
{
    public LinuxFileDownloader(string downloadDestinationPath) : base(downloadDestinationPath)
    {
        UsesTemporaryDirs = true;
    }
}
