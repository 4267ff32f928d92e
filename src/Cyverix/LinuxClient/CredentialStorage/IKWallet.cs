/*
 * Declares the KWallet D-Bus API as a Tmds.DBus proxy interface, plus a Keyring enum naming a
 * keyring backend. Tmds.DBus calls the D-Bus member whose name is the method name without the
 * Async suffix, so these methods keep KWallet's lowercase names: openAsync calls open. A typical
 * sequence opens a wallet to get an integer handle. That handle, a folder and the same Appid are
 * then passed to the entry calls, and the wallet is closed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Cyverix.LinuxClient.CredentialStorage;

/// <summary>
/// Unspecified is the zero value, so a Keyring that was never assigned names no backend.
/// </summary>
public enum Keyring
{
    Unspecified,
    Gnome,
    KWallet,
}

[DBusInterface("org.kde.KWallet")]
public interface IKWallet : IDBusObject
{
    Task<bool> isEnabledAsync();
    /// <summary>
    /// Returns the handle that every handle-taking call below expects, or a negative value when
    /// opening fails or is refused. WId is the parent window for any password dialog KWallet shows.
    /// </summary>
    Task<int> openAsync(string Wallet, long WId, string Appid);
    Task<int> openPathAsync(string Path, long WId, string Appid);
    /// <summary>
    /// Calls the same D-Bus member as the shorter overload but sends an extra boolean argument, so
    /// the call signature differs.
    /// </summary>
    Task<int> openAsync(string Wallet, long WId, string Appid, bool HandleSession);
    Task<int> openPathAsync(string Path, long WId, string Appid, bool HandleSession);
    Task<int> closeAsync(string Wallet, bool Force);
    /// <summary>
    /// Closes by handle, whereas the other overload closes a wallet by name. Force closes it even
    /// while other applications still use it.
    /// </summary>
    Task<int> closeAsync(int Handle, bool Force, string Appid);
    Task syncAsync(int Handle, string Appid);
    Task<int> deleteWalletAsync(string Wallet);
    Task<bool> isOpenAsync(string Wallet);
    Task<bool> isOpenAsync(int Handle);
    Task<string[]> usersAsync(string Wallet);
    Task changePasswordAsync(string Wallet, long WId, string Appid);
    Task<string[]> walletsAsync();
    Task<string[]> folderListAsync(int Handle, string Appid);
    Task<bool> hasFolderAsync(int Handle, string Folder, string Appid);
    Task<bool> createFolderAsync(int Handle, string Folder, string Appid);
    Task<bool> removeFolderAsync(int Handle, string Folder, string Appid);
    Task<string[]> entryListAsync(int Handle, string Folder, string Appid);
    /// <summary>
    /// Entries are addressed by handle, folder and key. readEntry returns raw bytes and
    /// readPassword returns a string.
    /// </summary>
    Task<byte[]> readEntryAsync(int Handle, string Folder, string Key, string Appid);
    Task<byte[]> readMapAsync(int Handle, string Folder, string Key, string Appid);
    Task<string> readPasswordAsync(int Handle, string Folder, string Key, string Appid);
    /// <summary>
    /// The List variants treat Key as a pattern and return every matching entry, keyed by entry
    /// name.
    /// </summary>
    Task<IDictionary<string, object>> readEntryListAsync(int Handle, string Folder, string Key, string Appid);
    Task<IDictionary<string, object>> readMapListAsync(int Handle, string Folder, string Key, string Appid);
    Task<IDictionary<string, object>> readPasswordListAsync(int Handle, string Folder, string Key, string Appid);
    Task<int> renameEntryAsync(int Handle, string Folder, string OldName, string NewName, string Appid);
    /// <summary>
    /// EntryType tells KWallet which kind of entry the bytes are stored as. writeMap and
    /// writePassword fix that kind themselves.
    /// </summary>
    Task<int> writeEntryAsync(int Handle, string Folder, string Key, byte[] Value, int EntryType, string Appid);
    Task<int> writeEntryAsync(int Handle, string Folder, string Key, byte[] Value, string Appid);
    Task<int> writeMapAsync(int Handle, string Folder, string Key, byte[] Value, string Appid);
    Task<int> writePasswordAsync(int Handle, string Folder, string Key, string Value, string Appid);
    Task<bool> hasEntryAsync(int Handle, string Folder, string Key, string Appid);
    Task<int> entryTypeAsync(int Handle, string Folder, string Key, string Appid);
    Task<int> removeEntryAsync(int Handle, string Folder, string Key, string Appid);
    Task<bool> disconnectApplicationAsync(string Wallet, string Application);
    Task reconfigureAsync();
    Task<bool> folderDoesNotExistAsync(string Wallet, string Folder);
    Task<bool> keyDoesNotExistAsync(string Wallet, string Folder, string Key);
    Task closeAllWalletsAsync();
    Task<string> networkWalletAsync();
    Task<string> localWalletAsync();
    Task pamOpenAsync(string Wallet, byte[] PasswordHash, int SessionTimeout);
    /// <summary>
    /// Each Watch method subscribes to one KWallet signal. Disposing the returned object ends the
    /// subscription, and onError receives any failure of that subscription.
    /// </summary>
    Task<IDisposable> WatchwalletListDirtyAsync(Action handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchwalletCreatedAsync(Action<string> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchwalletOpenedAsync(Action<string> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchwalletAsyncOpenedAsync(Action<(int Handle, int Value2)> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchwalletDeletedAsync(Action<string> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchwalletClosedAsync(Action<string> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchwalletClosedAsync(Action<int> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchallWalletsClosedAsync(Action handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchfolderListUpdatedAsync(Action<string> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchfolderUpdatedAsync(Action<(string, string)> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchapplicationDisconnectedAsync(Action<(string, string)> handler, Action<Exception>? onError = null);
}
