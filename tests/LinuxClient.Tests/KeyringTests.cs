/*
 * Runs one shared contract over each Linux keyring (gnome-keyring through libsecret, KWallet, and
 * an in-memory one), then checks that items in a locked gnome-keyring collection are not read and
 * that secure storage reads from whichever keyring the settings select. Gnome() and KWallet() read
 * SessionBus.Shared only for its side effect, before TryOpen is called. The two D-Bus proxy
 * interfaces reach Secret Service and gnome-keyring calls that ILinuxKeyring does not offer, so
 * the test can build a locked collection itself. Ids are new GUIDs, so a keyring that keeps data
 * between runs holds no entry that matches an earlier run.
 */
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.CredentialStorage;
using Cyverix.LinuxClient.Shared;
using Tmds.DBus;
using Xunit;

namespace LinuxClient.Tests;

/// <summary>
/// Declares just the two Secret Service calls the locked-item test needs: opening a session and
/// locking objects.
/// </summary>
[DBusInterface("org.freedesktop.Secret.Service")]
public interface ILockingSecretService : IDBusObject
{
    /// <summary>
    /// With the "plain" algorithm and empty input, secrets cross the bus unencrypted; the second
    /// tuple member is the session path that later Secret structs refer to.
    /// </summary>
    Task<(object, ObjectPath)> OpenSessionAsync(string algorithm, object input);
    /// <summary>
    /// Returns the objects that were locked and a prompt path; the test uses neither.
    /// </summary>
    Task<(ObjectPath[], ObjectPath)> LockAsync(ObjectPath[] objects);
}

/// <summary>
/// gnome-keyring's own call for a collection with a password, made without a prompt.
/// </summary>
[DBusInterface("org.gnome.keyring.InternalUnsupportedGuiltRiddenInterface")]
public interface IGnomeKeyringInternal : IDBusObject
{
    /// <summary>
    /// The master tuple is a Secret Service secret: session path, parameters, value bytes and
    /// content type.
    /// </summary>
    Task<ObjectPath> CreateWithMasterPasswordAsync(IDictionary<string, object> properties, (ObjectPath, byte[], byte[], string) master);
}

public class KeyringTests
{
    private static ILinuxKeyring Gnome()
    {
        _ = SessionBus.Shared;
        Assert.True(LibSecretKeyring.TryOpen("KeyringTests", out var keyring));
        return keyring;
    }

    private static ILinuxKeyring KWallet()
    {
        _ = SessionBus.Shared;
        Assert.True(KWalletKeyring.TryOpen("KeyringTests", out var keyring));
        return keyring;
    }

    /// <summary>
    /// What every keyring must do with each kind of secret.
    /// </summary>
    private static void KeepsSecrets(ILinuxKeyring keyring)
    {
        // The "N" format gives 32 hex digits without hyphens.
        var id = Guid.NewGuid().ToString("N");
        keyring.StorePassword(id, "first");
        // A second store under the same id must replace the first value, as the next assert shows.
        keyring.StorePassword(id, "second");
        Assert.Equal("second", keyring.LoadPassword(id));
        keyring.RemovePassword(id);
        // Loading after removal must give null, not throw.
        Assert.Null(keyring.LoadPassword(id));

        keyring.StoreCertificate(id, "ca", "ca-data");
        // Certificates are keyed by id and name, so removing "ca" below must leave "client" in
        // place.
        keyring.StoreCertificate(id, "client", "client-data");
        Assert.Equal("ca-data", keyring.FetchCertificate(id, "ca"));
        keyring.RemoveCertificate(id, "ca");
        Assert.Null(keyring.FetchCertificate(id, "ca"));
        Assert.Equal("client-data", keyring.FetchCertificate(id, "client"));

        keyring.StoreProfile(id, "{\"profile\":1}");
        Assert.Contains(id, keyring.FindProfiles());
        Assert.Equal("{\"profile\":1}", keyring.LoadProfile(id));
        keyring.RemoveProfile(id);
        Assert.DoesNotContain(id, keyring.FindProfiles());

        keyring.StoreProfileConfiguration(id, "configuration");
        // The call both returns and deletes, so the next call must no longer list this id.
        Assert.Contains((id, "configuration"), keyring.GetAndDeleteProfileConfigurations().ToList());
        Assert.DoesNotContain(keyring.GetAndDeleteProfileConfigurations().ToList(), c => c.configuringCollectiveIdentifier == id);

        keyring.StoreOidcRefreshToken(id, "token");
        Assert.Equal("token", keyring.LoadOidcRefreshToken(id));
        // A null id must give null, not throw.
        Assert.Null(keyring.LoadOidcRefreshToken(null));
        keyring.RemoveOidcRefreshToken(id);
        Assert.Null(keyring.LoadOidcRefreshToken(id));
    }

    [Fact]
    public void GnomeKeyringKeepsSecrets() => KeepsSecrets(Gnome());

    [Fact]
    public void KWalletKeepsSecrets() => KeepsSecrets(KWallet());

    [Fact]
    public void MemoryKeyringKeepsSecrets() => KeepsSecrets(new MemoryKeyring());

    /// <summary>
    /// The bus has no prompter, so gnome-keyring dismisses every unlock prompt.
    /// </summary>
    [Fact]
    public void GnomeKeyringReadsNothingFromItemsLeftLockedByADismissedPrompt()
    {
        // Opened before the locked collection exists; the reads below then meet a collection
        // created after this keyring was opened.
        var keyring = Gnome();
        var service = Connection.Session.CreateProxy<ILockingSecretService>("org.freedesktop.secrets", "/org/freedesktop/secrets");
        var (_, session) = service.OpenSessionAsync("plain", "").Result;
        // Creates a collection with password "pw" without any prompt; the empty array is the
        // parameters a plain session expects.
        var path = Connection.Session.CreateProxy<IGnomeKeyringInternal>("org.freedesktop.secrets", "/org/freedesktop/secrets")
            .CreateWithMasterPasswordAsync(new Dictionary<string, object> { { "org.freedesktop.Secret.Collection.Label", "locked" } },
                (session, [], "pw"u8.ToArray(), "text/plain")).Result;
        var collection = Connection.Session.CreateProxy<secrets.DBus.ICollection>("org.freedesktop.secrets", path);
        var id = Guid.NewGuid().ToString("N");
        // Writes one password item and one profile-configuration item under the same id, each
        // holding the value "hidden".
        foreach (var (schema, type) in new[] { ("password", "Password"), ("profile.configurations", "ProfileConfiguration") })
        {
            var attributes = new Dictionary<string, string> { { "xdg:schema", $"org.torlavio.evsatixxdp.{schema}.schema" }, { "id", id }, { "type", type } };
            // The final true asks the service to replace an item that has identical attributes
            // instead of adding a second one.
            collection.CreateItemAsync(new Dictionary<string, object> { { "org.freedesktop.Secret.Item.Label", type }, { "org.freedesktop.Secret.Item.Attributes", attributes } },
                (session, [], "hidden"u8.ToArray(), "text/plain"), true).Wait();
        }
        // Locks the collection after its items are written, so any read now needs an unlock
        // prompt, which this bus dismisses.
        service.LockAsync([path]).Wait();

        // A dismissed unlock must come back as no password, not an exception.
        Assert.Null(keyring.LoadPassword(id));
        Assert.DoesNotContain(keyring.GetAndDeleteProfileConfigurations().ToList(), c => c.configuringCollectiveIdentifier == id);
    }

    [Fact]
    public void SecureStorageUsesTheSelectedKeyring()
    {
        var settings = new SettingsManager(new ApplicationSettings()) { Username = "bob" };
        // The same user gets a different password in each keyring, so the password that comes back
        // shows which keyring was read.
        Gnome().StorePassword("bob", "from-gnome");
        KWallet().StorePassword("bob", "from-kwallet");

        settings.SelectedKeyring = Keyring.KWallet;
        Assert.Equal("from-kwallet", SecureStorage.Create(settings, new ApplicationSettings(), "KeyringTests", null).FetchCredentials().Password);
        // Unspecified must fall back to gnome-keyring, as the "from-gnome" password shows.
        settings.SelectedKeyring = Keyring.Unspecified;
        var credentials = SecureStorage.Create(settings, new ApplicationSettings(), "KeyringTests", null).FetchCredentials();
        Assert.Equal(("bob", "from-gnome"), (credentials.Username, credentials.Password));
        settings.Username = "";
        // With an empty user name the credentials object still exists, but its password is null.
        Assert.Null(SecureStorage.Create(settings, new ApplicationSettings(), "KeyringTests", null).FetchCredentials().Password);
    }
}
