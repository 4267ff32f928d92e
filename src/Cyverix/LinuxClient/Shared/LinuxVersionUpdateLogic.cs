using Shared.Client.Logic.Components.AutoUpdate;

namespace Cyverix.LinuxClient.Shared;

/// <summary>
/// Downloads installers into a temporary folder through a LinuxFileDownloader.
/// </summary>
public class LinuxVersionUpdateLogic : VersionUpdateLogic
{
    private static readonly string DownloadPath = Path.Combine(Path.GetTempPath(), "evsatixsdp-update");

    public LinuxVersionUpdateLogic() : base(null, DownloadPath, new LinuxFileDownloader(DownloadPath))
    {
    }
}
