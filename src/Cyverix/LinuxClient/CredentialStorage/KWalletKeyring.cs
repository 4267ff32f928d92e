/*
 * Stores the client's secrets in KWallet through the kwalletd5 D-Bus service on the session bus.
 * The constructor is private, so TryOpen is the only way to get an instance: it opens the network
 * wallet, makes sure the application's folder exists and keeps the wallet handle. Every later call
 * passes that handle back, with the application name as both folder and application id. The public
 * methods add a kind prefix to the id and go through Read, Write, Remove or IdsOf. These block on
 * the D-Bus task with Result or Wait, so a D-Bus failure after opening reaches the caller as an
 * AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Tmds.DBus;

namespace Cyverix.LinuxClient.CredentialStorage;

/// <summary>
/// Keeps each secret as a KWallet password entry in a folder named after the application, in the
/// network wallet. Entry names carry the kind of secret: "Password/id", "Profile/id",
/// "ProfileConfiguration/id", "RefreshToken/id" and "Certificate/type:id".
/// </summary>
public class KWalletKeyring : ILinuxKeyring
{
    private const string ServiceName = "org.kde.kwalletd5";
    private const string ObjectPath = "/modules/kwalletd5";
    private const string Password = "Password/";
    private const string Profile = "Profile/";
    private const string ProfileConfiguration = "ProfileConfiguration/";
    private const string RefreshToken = "RefreshToken/";
    private const string Certificate = "Certificate/";
    private readonly IKWallet _wallet;
    /// <summary>
    /// Handle returned by openAsync; TryOpen builds an instance only when the handle is not
    /// negative.
    /// </summary>
    private readonly int _handle;
    private readonly string _applicationName;

    private KWalletKeyring(IKWallet wallet, int handle, string applicationName)
    {
        _wallet = wallet;
        _handle = handle;
        _applicationName = applicationName;
    }

    /// <summary>
    /// Returns false when KWallet is not on the session bus, is disabled or refuses to open the
    /// wallet.
    /// </summary>
    public static bool TryOpen(string applicationName, out ILinuxKeyring keyring)
    {
        keyring = null;
        try
        {
            var wallet = Connection.Session.CreateProxy<IKWallet>(ServiceName, ObjectPath);
            // Result blocks until the bus replies; a failed call throws AggregateException, which
            // the catch below handles along with connection and D-Bus errors.
            if (!wallet.isEnabledAsync().Result)
            {
                Log.Error("KWallet is disabled.");
                return false;
            }
            // The wallet opened is the one KWallet reports as its network wallet.
            var handle = wallet.openAsync(wallet.networkWalletAsync().Result, 0, applicationName).Result;
            if (handle < 0)
            {
                Log.Error("KWallet refused to open the wallet.");
                return false;
            }
            // Creates the folder on first use, so later writes and entry listings have a folder to
            // work in.
            if (!wallet.hasFolderAsync(handle, applicationName, applicationName).Result)
            {
                wallet.createFolderAsync(handle, applicationName, applicationName).Wait();
            }
            keyring = new KWalletKeyring(wallet, handle, applicationName);
            return true;
        }
        catch (Exception e) when (e is ConnectException || e is DBusException || e is AggregateException)
        {
            Log.Error("Error when opening KWallet: " + e.Message);
            return false;
        }
    }

    private string Read(string key)
    {
        // A missing entry gives null without reading; each read therefore costs two D-Bus calls
        // when the entry exists.
        if (!_wallet.hasEntryAsync(_handle, _applicationName, key, _applicationName).Result)
        {
            return null;
        }
        return _wallet.readPasswordAsync(_handle, _applicationName, key, _applicationName).Result;
    }

    private void Write(string key, string value)
    {
        _wallet.writePasswordAsync(_handle, _applicationName, key, value, _applicationName).Wait();
    }

    private void Remove(string key)
    {
        _wallet.removeEntryAsync(_handle, _applicationName, key, _applicationName).Wait();
    }

    /// <summary>
    /// Lists every entry in the folder and keeps the names that start with kind, with that prefix
    /// removed: with kind "Profile/", the entry "Profile/a1" gives "a1". The trailing slash in the
    /// prefix keeps "ProfileConfiguration/a1" out of the profile list.
    /// </summary>
    private List<string> IdsOf(string kind)
    {
        return _wallet.entryListAsync(_handle, _applicationName, _applicationName).Result
            .Where(key => key.StartsWith(kind)).Select(key => key.Substring(kind.Length)).ToList();
    }

    public string LoadPassword(string id) => Read(Password + id);

    public void StorePassword(string id, string password) => Write(Password + id, password);

    public void RemovePassword(string id) => Remove(Password + id);

    public void StoreCertificate(string distinguishedName, string type, string base64EncodedCaCertificate) =>
        Write(Certificate + ILinuxKeyring.CertKey(distinguishedName, type), base64EncodedCaCertificate);

    public string FetchCertificate(string id, string type) => Read(Certificate + ILinuxKeyring.CertKey(id, type));

    public void RemoveCertificate(string id, string type) => Remove(Certificate + ILinuxKeyring.CertKey(id, type));

    public List<string> FindProfiles() => IdsOf(Profile);

    public string LoadProfile(string id) => Read(Profile + id);

    public void StoreProfile(string id, string data) => Write(Profile + id, data);

    public void RemoveProfile(string id) => Remove(Profile + id);

    public IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations()
    {
        // Runs lazily: nothing is listed, read or removed until the caller enumerates. Each entry
        // is removed right after it is read, so stopping the enumeration early leaves the
        // remaining entries in the wallet.
        foreach (var id in IdsOf(ProfileConfiguration))
        {
            var data = Read(ProfileConfiguration + id);
            Remove(ProfileConfiguration + id);
            yield return (id, data);
        }
    }

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) =>
        Write(ProfileConfiguration + configuringCollectiveIdentifier, data);

    public string LoadOidcRefreshToken(string id)
    {
        // A null id returns null without a D-Bus call.
        if (id == null)
        {
            Log.Info("Cannot load OIDC refresh token with null ID.");
            return null;
        }
        return Read(RefreshToken + id);
    }

    public void StoreOidcRefreshToken(string id, string data) => Write(RefreshToken + id, data);

    public void RemoveOidcRefreshToken(string id) => Remove(RefreshToken + id);
}
