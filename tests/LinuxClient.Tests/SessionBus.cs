using System.Diagnostics;
using Tmds.DBus;

namespace LinuxClient.Tests;

/// <summary>
/// Declares only the three Secret Service methods that the in-process fake answers; Tmds.DBus
/// exports CreatingSecretService through this interface.
/// </summary>
[DBusInterface("org.freedesktop.Secret.Service")]
public interface ICreatingSecretService : IDBusObject
{
    Task<ObjectPath> ReadAliasAsync(string name);
    Task<(ObjectPath, ObjectPath)> CreateCollectionAsync(IDictionary<string, object> properties, string alias);
    Task<(ObjectPath[], ObjectPath[])> SearchItemsAsync(IDictionary<string, string> attributes);
}

/// <summary>
/// Prompt interface for the fake: PromptAsync raises the Completed signal that WatchCompletedAsync
/// subscribes to.
/// </summary>
[DBusInterface("org.freedesktop.Secret.Prompt")]
public interface ICompletingPrompt : IDBusObject
{
    Task PromptAsync(string windowId);
    Task<IDisposable> WatchCompletedAsync(Action<(bool dismissed, object result)> handler, Action<Exception> onError = null);
}

/// <summary>
/// A private session bus without service activation, so only the daemons started here answer on
/// it. The keyring tests share one bus with gnome-keyring (unlocked) and the KWallet stand-in,
/// since the client's D-Bus connection binds to the first bus it sees.
/// </summary>
internal sealed class SessionBus
{
    /// <summary>
    /// Built once, on first use of Shared. It sets this process's DBUS_SESSION_BUS_ADDRESS before
    /// anything connects, so the client under test reaches this bus.
    /// </summary>
    private static readonly Lazy<SessionBus> WithKeyrings = new(() =>
    {
        var bus = new SessionBus();
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus.Address);
        // --unlock takes the password from standard input, and closing the stream ends that input.
        var keyring = bus.Run("gnome-keyring-daemon", "--unlock --components=secrets");
        keyring.StandardInput.Write("test-password");
        keyring.StandardInput.Close();
        // WaitForExit only waits for the started process, and the Secret Service name may not be
        // on the bus yet, so WaitForSecrets polls for it.
        keyring.WaitForExit();
        bus.WaitForSecrets();
        var wallet = bus.Run("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "kwalletd-stand-in.dll")}\"");
        wallet.StandardOutput.ReadLine();
        bus._children.Add(wallet);
        return bus;
    });

    /// <summary>
    /// Processes killed with their descendants when the test process exits.
    /// </summary>
    private readonly List<Process> _children = new();
    /// <summary>
    /// Private folder used as the bus socket directory and as HOME, XDG_DATA_HOME and
    /// XDG_RUNTIME_DIR for every child.
    /// </summary>
    private readonly string _home = TestHost.TempDir();

    public string Address { get; }

    public static SessionBus Shared => WithKeyrings.Value;

    /// <summary>
    /// A bus whose gnome-keyring has one unencrypted collection, aliased "default", and no "login".
    /// </summary>
    public static SessionBus WithDefaultCollectionOnly()
    {
        var bus = new SessionBus();
        // The keyring files are written under XDG_DATA_HOME/keyrings before the daemon starts, so
        // the daemon finds them at launch.
        Directory.CreateDirectory(Path.Combine(bus._home, "keyrings"));
        File.WriteAllText(Path.Combine(bus._home, "keyrings", "default"), "Default_keyring");
        File.WriteAllText(Path.Combine(bus._home, "keyrings", "Default_keyring.keyring"),
            "[keyring]\ndisplay-name=Default keyring\nctime=0\nmtime=0\nlock-on-idle=false\nlock-after=false\n");
        // --start without --unlock, so no password is written; the process is waited on but not
        // kept for killing at exit.
        bus.Run("gnome-keyring-daemon", "--start --components=secrets").WaitForExit();
        bus.WaitForSecrets();
        return bus;
    }

    /// <summary>
    /// A bus whose Secret Service, served from this process, has no collection and creates one
    /// through a prompt that completes at once.
    /// </summary>
    public static SessionBus WithSecretServiceThatCreatesACollection()
    {
        var bus = new SessionBus();
        var connection = new Connection(bus.Address);
        connection.ConnectAsync().Wait();
        // Both objects are registered before the org.freedesktop.secrets name is taken, so a
        // client that sees the name finds the service and the prompt already exported.
        connection.RegisterObjectAsync(new CreatingSecretService()).Wait();
        connection.RegisterObjectAsync(new CompletingPrompt()).Wait();
        connection.RegisterServiceAsync("org.freedesktop.secrets").Wait();
        return bus;
    }

    private class CreatingSecretService : ICreatingSecretService
    {
        public ObjectPath ObjectPath => "/org/freedesktop/secrets";
        /// <summary>
        /// The path "/" means no object, so no collection has the alias; CreateCollection returns
        /// "/" with a prompt path, and the client must run that prompt to get the collection.
        /// </summary>
        public Task<ObjectPath> ReadAliasAsync(string name) => Task.FromResult(new ObjectPath("/"));
        public Task<(ObjectPath, ObjectPath)> CreateCollectionAsync(IDictionary<string, object> properties, string alias) =>
            Task.FromResult((new ObjectPath("/"), new ObjectPath("/org/freedesktop/secrets/prompt/create")));
        public Task<(ObjectPath[], ObjectPath[])> SearchItemsAsync(IDictionary<string, string> attributes) =>
            Task.FromResult((Array.Empty<ObjectPath>(), Array.Empty<ObjectPath>()));
    }

    private class CompletingPrompt : ICompletingPrompt
    {
        /// <summary>
        /// Holds the handlers added by WatchCompletedAsync. PromptAsync raises it synchronously, so
        /// a client has to subscribe before calling Prompt or it misses the result.
        /// </summary>
        private event Action<(bool dismissed, object result)> Completed;
        public ObjectPath ObjectPath => "/org/freedesktop/secrets/prompt/create";
        public Task PromptAsync(string windowId)
        {
            // Reports the prompt as not dismissed, with the created collection's path as its
            // result.
            Completed?.Invoke((false, new ObjectPath("/org/freedesktop/secrets/collection/created")));
            return Task.CompletedTask;
        }
        public Task<IDisposable> WatchCompletedAsync(Action<(bool dismissed, object result)> handler, Action<Exception> onError = null)
        {
            Completed += handler;
            // Disposing the returned object removes the same handler again.
            return Task.FromResult<IDisposable>(new Unsubscribe(() => Completed -= handler));
        }
    }

    /// <summary>
    /// Turns a callback into an IDisposable, as Tmds.DBus expects from a watch method.
    /// </summary>
    private sealed class Unsubscribe(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    public SessionBus()
    {
        var config = Path.Combine(_home, "bus.conf");
        // No servicedir is configured, so nothing is activated on demand; the socket lives in the
        // private folder, and the policy allows any send, eavesdropping and name ownership.
        File.WriteAllText(config, $"<busconfig><type>session</type><listen>unix:dir={_home}</listen><auth>EXTERNAL</auth>" +
            "<policy context=\"default\"><allow send_destination=\"*\" eavesdrop=\"true\"/><allow eavesdrop=\"true\"/><allow own=\"*\"/></policy></busconfig>");
        // --print-address=1 makes the daemon write its address to standard output, read below as
        // the first line.
        var daemon = Run("dbus-daemon", $"--nofork --print-address=1 --config-file={config}");
        _children.Add(daemon);
        Address = daemon.StandardOutput.ReadLine();
        // Each bus adds its own handler, so every bus's children are killed, process tree
        // included, when the test run ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _children.ForEach(child => child.Kill(true));
    }

    /// <summary>
    /// gnome-keyring takes its name on the bus a moment after it is started.
    /// </summary>
    private void WaitForSecrets()
    {
        using var connection = new Tmds.DBus.Connection(Address);
        connection.ConnectAsync().Wait();
        // Polls every 100 ms through TestHost.WaitFor and fails the test after 20 seconds.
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
        // Address is still null only while the constructor starts dbus-daemon itself.
        if (Address != null)
        {
            startInfo.Environment["DBUS_SESSION_BUS_ADDRESS"] = Address;
        }
        // All three folders point at one directory, so the keyring data and runtime sockets of
        // this bus stay together.
        startInfo.Environment["HOME"] = _home;
        startInfo.Environment["XDG_DATA_HOME"] = _home;
        startInfo.Environment["XDG_RUNTIME_DIR"] = _home;
        return Process.Start(startInfo);
    }
}
