using System.Diagnostics;

namespace LinuxClient.Tests;

/// <summary>
/// A private session bus without service activation, so only the daemons started here answer on
/// it. The keyring tests share one bus with gnome-keyring (unlocked) and the KWallet stand-in,
/// since the client's D-Bus connection binds to the first bus it sees.
/// </summary>
internal sealed class SessionBus
{
    private static readonly Lazy<SessionBus> WithKeyrings = new(() =>
    {
        var bus = new SessionBus();
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus.Address);
        var keyring = bus.Run("gnome-keyring-daemon", "--unlock --components=secrets");
        keyring.StandardInput.Write("test-password");
        keyring.StandardInput.Close();
        keyring.WaitForExit();
        bus.WaitForSecrets();
        var wallet = bus.Run("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "kwalletd-stand-in.dll")}\"");
        wallet.StandardOutput.ReadLine();
        bus._children.Add(wallet);
        return bus;
    });

    private readonly List<Process> _children = new();
    private readonly string _home = TestHost.TempDir();

    public string Address { get; }

    public static SessionBus Shared => WithKeyrings.Value;

    /// <summary>
    /// A bus whose gnome-keyring has one unencrypted collection, aliased "default", and no "login".
    /// </summary>
    public static SessionBus WithDefaultCollectionOnly()
    {
        var bus = new SessionBus();
        Directory.CreateDirectory(Path.Combine(bus._home, "keyrings"));
        File.WriteAllText(Path.Combine(bus._home, "keyrings", "default"), "Default_keyring");
        File.WriteAllText(Path.Combine(bus._home, "keyrings", "Default_keyring.keyring"),
            "[keyring]\ndisplay-name=Default keyring\nctime=0\nmtime=0\nlock-on-idle=false\nlock-after=false\n");
        bus.Run("gnome-keyring-daemon", "--start --components=secrets").WaitForExit();
        bus.WaitForSecrets();
        return bus;
    }

    public SessionBus()
    {
        var config = Path.Combine(_home, "bus.conf");
        File.WriteAllText(config, $"<busconfig><type>session</type><listen>unix:dir={_home}</listen><auth>EXTERNAL</auth>" +
            "<policy context=\"default\"><allow send_destination=\"*\" eavesdrop=\"true\"/><allow eavesdrop=\"true\"/><allow own=\"*\"/></policy></busconfig>");
        var daemon = Run("dbus-daemon", $"--nofork --print-address=1 --config-file={config}");
        _children.Add(daemon);
        Address = daemon.StandardOutput.ReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _children.ForEach(child => child.Kill(true));
    }

    /// <summary>
    /// gnome-keyring takes its name on the bus a moment after it is started.
    /// </summary>
    private void WaitForSecrets()
    {
        using var connection = new Tmds.DBus.Connection(Address);
        connection.ConnectAsync().Wait();
        TestHost.WaitFor(() => connection.IsServiceActiveAsync("org.freedesktop.secrets").Result);
    }

    private Process Run(string file, string arguments)
    {
        var startInfo = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        if (Address != null)
        {
            startInfo.Environment["DBUS_SESSION_BUS_ADDRESS"] = Address;
        }
        startInfo.Environment["HOME"] = _home;
        startInfo.Environment["XDG_DATA_HOME"] = _home;
        startInfo.Environment["XDG_RUNTIME_DIR"] = _home;
        return Process.Start(startInfo);
    }
}
