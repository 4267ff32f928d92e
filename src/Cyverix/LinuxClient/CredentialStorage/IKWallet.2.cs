/*
 * Tmds.DBus proxy contract for the KDE wallet service org.kde.KWallet; each method sends the D-Bus
 * method named without its Async suffix, and overloads send the same name with another argument
 * list. Under KWallet's D-Bus API, the int returned by open or openPath is the handle that the
 * Handle parameters of the folder and entry calls take, and Appid names the calling application in
 * each call. The Watch methods subscribe to the service's signals and return an IDisposable that
 * ends the subscription when disposed.
 */
using System.Threading.Tasks;
using Tmds.DBus;
using System;
using System.Collections.Generic;

namespace Cyverix.LinuxClient.CredentialStorage
{
[DBusInterface("org.kde.KWallet")]
public interface IKWallet : IDBusObject
{
    Task<bool> isEnabledAsync();
    /// <summary>
    /// WId is the window id that KWallet uses to parent its unlock dialog.
    /// </summary>
    Task<int> openAsync(string Wallet, long WId, string Appid);
    Task<int> openPathAsync(string Path, long WId, string Appid);
    /// <summary>
    /// HandleSession is the only difference from the shorter overload; both send the D-Bus method
    /// open.
    /// </summary>
    Task<int> openAsync(string Wallet, long WId, string Appid, bool HandleSession);
    Task<int> openPathAsync(string Path, long WId, string Appid, bool HandleSession);
    Task<int> closeAsync(string Wallet, bool Force);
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
    /// readEntry, readMap and readPassword each read one key, returning bytes for entries and maps
    /// and a string for passwords.
    /// </summary>
    Task<byte[]> readEntryAsync(int Handle, string Folder, string Key, string Appid);
    Task<byte[]> readMapAsync(int Handle, string Folder, string Key, string Appid);
    Task<string> readPasswordAsync(int Handle, string Folder, string Key, string Appid);
    /// <summary>
    /// The List variants return a dictionary of entry names to values instead of a single value.
    /// </summary>
    Task<IDictionary<string, object>> readEntryListAsync(int Handle, string Folder, string Key, string Appid);
    Task<IDictionary<string, object>> readMapListAsync(int Handle, string Folder, string Key, string Appid);
    Task<IDictionary<string, object>> readPasswordListAsync(int Handle, string Folder, string Key, string Appid);
    Task<int> renameEntryAsync(int Handle, string Folder, string OldName, string NewName, string Appid);
    /// <summary>
    /// EntryType states the stored kind explicitly; the overload without it sends the same
    /// writeEntry method with a shorter signature.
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
    Task<IDisposable> WatchwalletListDirtyAsync(Action handler, Action<Exception> onError = null);
    Task<IDisposable> WatchwalletCreatedAsync(Action<string> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchwalletOpenedAsync(Action<string> handler, Action<Exception> onError = null);
    /// <summary>
    /// A signal with two arguments is delivered as one tuple to the handler.
    /// </summary>
    Task<IDisposable> WatchwalletAsyncOpenedAsync(Action<(int, int)> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchwalletDeletedAsync(Action<string> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchwalletClosedAsync(Action<string> handler, Action<Exception> onError = null);
    /// <summary>
    /// Second overload for the walletClosed signal: the handler receives an int handle instead of a
    /// wallet name.
    /// </summary>
    Task<IDisposable> WatchwalletClosedAsync(Action<int> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchallWalletsClosedAsync(Action handler, Action<Exception> onError = null);
    Task<IDisposable> WatchfolderListUpdatedAsync(Action<string> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchfolderUpdatedAsync(Action<(string, string)> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchapplicationDisconnectedAsync(Action<(string, string)> handler, Action<Exception> onError = null);
}
}
