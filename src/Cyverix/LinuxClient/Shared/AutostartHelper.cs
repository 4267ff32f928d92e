using Cyverix.LinuxClient.Resources;

namespace Cyverix.LinuxClient.Shared;

/// <summary>
/// Starts the client at login through an XDG autostart entry under the config folder.
/// </summary>
public static class AutostartHelper
{
    private static string EntryPath => Path.Combine(Constants.ConfigDir, "autostart", "evsatixsdp.desktop");

    public static bool CheckAutostartExists() => File.Exists(EntryPath);

    public static void EnableAutostart()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath));
        File.WriteAllText(EntryPath, $"[Desktop Entry]\nType=Application\nName=EvsaTix SDP\nExec={Environment.ProcessPath}\nX-GNOME-Autostart-enabled=true\n");
    }

    public static void DisableAutostart() => File.Delete(EntryPath);
}
