// Stand-in for the KWallet daemon: registers org.kde.kwalletd5 at /modules/kwalletd5 on the session
// bus and keeps wallets, folders and password entries in memory, with only the org.kde.KWallet
// members that the client's KWallet keyring calls. Runs until the bus goes away or it is killed.
using Tmds.DBus;

// Keeps wallets in memory and serves them on the session bus under a fixed name, then waits for
// the connection to report Disconnected before exiting, so all stored entries vanish with the
// process.
var connection = new Connection(Address.Session);
var lost = new TaskCompletionSource();
connection.StateChanged += (_, e) =>
{
    if (e.State == ConnectionState.Disconnected)
    {
        lost.TrySetResult();
    }
};
await connection.ConnectAsync();
await connection.RegisterObjectAsync(new KWallet());
await connection.RegisterServiceAsync("org.kde.kwalletd5");
Console.WriteLine("org.kde.kwalletd5 registered");
await lost.Task;

[DBusInterface("org.kde.KWallet")]
public interface IKWallet : IDBusObject
{
    Task<bool> isEnabledAsync();
    Task<string> networkWalletAsync();
    Task<int> openAsync(string Wallet, long WId, string Appid);
    Task<bool> hasFolderAsync(int Handle, string Folder, string Appid);
    Task<bool> createFolderAsync(int Handle, string Folder, string Appid);
    Task<string[]> entryListAsync(int Handle, string Folder, string Appid);
    Task<bool> hasEntryAsync(int Handle, string Folder, string Key, string Appid);
    Task<string> readPasswordAsync(int Handle, string Folder, string Key, string Appid);
    Task<int> writePasswordAsync(int Handle, string Folder, string Key, string Value, string Appid);
    Task<int> removeEntryAsync(int Handle, string Folder, string Key, string Appid);
}

/// <summary>
/// Wallets by name, each a set of folders of entries; a handle names an opened wallet. Calls with
/// an unknown handle fail as KWallet's do: false, empty or -1.
/// </summary>
public class KWallet : IKWallet
{
    private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _wallets = new();
    private readonly List<string> _handles = new();

    public ObjectPath ObjectPath => new("/modules/kwalletd5");

    private Dictionary<string, string> Folder(int handle, string folder)
    {
        lock (_wallets)
        {
            return handle >= 0 && handle < _handles.Count && _wallets[_handles[handle]].TryGetValue(folder, out var entries) ? entries : null;
        }
    }

    /// <summary>
    /// Always reports enabled, whereas the real daemon reads this from the user's KWallet settings.
    /// </summary>
    public Task<bool> isEnabledAsync() => Task.FromResult(true);

    public Task<string> networkWalletAsync() => Task.FromResult("kdewallet");

    /// <summary>
    /// Opens the wallet at once without the password prompt the real daemon can show, and ignores
    /// wId and appId.
    /// </summary>
    public Task<int> openAsync(string wallet, long wId, string appId)
    {
        lock (_wallets)
        {
            _wallets.TryAdd(wallet, new());
            _handles.Add(wallet);
            return Task.FromResult(_handles.Count - 1);
        }
    }

    public Task<bool> hasFolderAsync(int handle, string folder, string appId) => Task.FromResult(Folder(handle, folder) != null);

    public Task<bool> createFolderAsync(int handle, string folder, string appId)
    {
        lock (_wallets)
        {
            return Task.FromResult(handle >= 0 && handle < _handles.Count && _wallets[_handles[handle]].TryAdd(folder, new()));
        }
    }

    public Task<string[]> entryListAsync(int handle, string folder, string appId)
    {
        lock (_wallets)
        {
            return Task.FromResult(Folder(handle, folder)?.Keys.ToArray() ?? []);
        }
    }

    public Task<bool> hasEntryAsync(int handle, string folder, string key, string appId)
    {
        lock (_wallets)
        {
            return Task.FromResult(Folder(handle, folder)?.ContainsKey(key) ?? false);
        }
    }

    public Task<string> readPasswordAsync(int handle, string folder, string key, string appId)
    {
        lock (_wallets)
        {
            return Task.FromResult(Folder(handle, folder)?.GetValueOrDefault(key) ?? "");
        }
    }

    public Task<int> writePasswordAsync(int handle, string folder, string key, string value, string appId)
    {
        lock (_wallets)
        {
            var entries = Folder(handle, folder);
            if (entries == null)
            {
                return Task.FromResult(-1);
            }
            entries[key] = value;
            return Task.FromResult(0);
        }
    }

    public Task<int> removeEntryAsync(int handle, string folder, string key, string appId)
    {
        lock (_wallets)
        {
            return Task.FromResult(Folder(handle, folder)?.Remove(key) == true ? 0 : -1);
        }
    }
}
