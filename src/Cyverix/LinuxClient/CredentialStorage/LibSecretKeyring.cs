/*
 * Stores and reads this application's secrets (profiles, profile configurations, passwords,
 * certificates and OIDC refresh tokens) as items in the freedesktop Secret Service, reached over
 * the D-Bus session bus. Each item carries the attributes xdg:schema, id and type: StoreItemAsync
 * writes them and every lookup searches by them, so an item is found only when all three match.
 * Instances come only from TryOpen, which resolves the user's collection first, falling back from
 * 'login' to 'default' and then to creating one. Public methods block on the async D-Bus calls.
 * Locked items or collections are unlocked, with a prompt when needed, whose end is awaited
 * through its Completed signal cancelling an otherwise endless delay.
 */
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections;
using Tmds.DBus;
using static secrets.DBus.CollectionExtensions;
using static secrets.DBus.ItemExtensions;

namespace Cyverix.LinuxClient.CredentialStorage
{
    public class LibSecretKeyring : ILinuxKeyring
    {
        /// <summary>
        /// Well-known bus name of the Secret Service; every proxy in this class is created against
        /// it.
        /// </summary>
        private const string ServiceName = "org.freedesktop.secrets";
        /// <summary>
        /// These schema names go into each item's xdg:schema attribute and tell the kinds of stored
        /// secret apart.
        /// </summary>
        private const string ProfileSchema = "org.torlavio.evsatixxdp.profile.schema";
        private const string ProfileConfigurationSchema = "org.torlavio.evsatixxdp.profile.configurations.schema";
        private const string PasswordSchema = "org.torlavio.evsatixxdp.password.schema";
        private const string CertificateSchema = "org.torlavio.evsatixxdp.certificate.schema";
        private const string RefreshTokenSchema = "org.torlavio.evsatixxdp.token.schema";
        /// <summary>
        /// Property names used as keys in the property dictionaries passed to CreateItemAsync and
        /// CreateCollectionAsync.
        /// </summary>
        private const string AttributeSchema = "org.freedesktop.Secret.Item.Attributes";
        private const string LabelSchema = "org.freedesktop.Secret.Item.Label";
        private const string CollectionLabelSchema = "org.freedesktop.Secret.Collection.Label";
        /// <summary>
        /// Proxy for the service object at /org/freedesktop/secrets, shared by every lookup, unlock
        /// and store.
        /// </summary>
        private readonly secrets.DBus.IService _secretKeyring;
        /// <summary>
        /// Used only to build item labels in StoreItemAsync.
        /// </summary>
        private readonly string _applicationName;


        private LibSecretKeyring(string applicationName, secrets.DBus.IService secretKeyring)
        {
            _applicationName = applicationName;
            _secretKeyring = secretKeyring;
        }

        /// <summary>
        /// Returns false with a null keyring when no user collection is obtained (the create prompt
        /// was dismissed) or when connecting or a D-Bus call fails. Before returning true, it
        /// searches for all profile items and reads each one's secret, discarding the values, so
        /// unlock prompts can appear during this call.
        /// </summary>
        public static bool TryOpen(string applicationName, out ILinuxKeyring keyring)
        {
            try
            {
                var secretKeyring = Connection.Session.CreateProxy<secrets.DBus.IService>(ServiceName, new ObjectPath("/org/freedesktop/secrets"));
                var lsk = new LibSecretKeyring(applicationName, secretKeyring);
                // Blocking with .Result wraps failures of the async call in an AggregateException,
                // which is why the catch filter below includes that type.
                var collection = lsk.GetUserKeyringAsync().Result;
                if (collection is null)
                {
                    keyring = null;
                    return false; 
                }
                var profileIDs = lsk.FindProfiles();
                foreach (var profileID in profileIDs)
                {
                    lsk.LoadProfile(profileID);
                }
                keyring = lsk;
            }
            catch (Exception e) when (e is ConnectException || e is ProtocolException || e is AggregateException)
            {
                Log.Error("Error when opening gnome-keyring: " + e.Message);
                keyring = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first item matching schema, id and type, or null when none match. Locked
        /// matches are unlocked first, which may show a prompt; a dismissed prompt gives null.
        /// </summary>
        private static async Task<secrets.DBus.IItem?> GetItemAsync(secrets.DBus.IService secrets, string id, string schema, string type)
        {
            Log.Debug($"Searching for item with schema: {schema} id: {id} and type: {type}");
            // The same three attributes that StoreItemAsync writes, so a match needs the exact
            // schema, id and type.
            var searchAttributes = new Dictionary<string, string> { { "xdg:schema", schema }, { "id", id }, { "type", type } };
            var (unlocked, locked) = await secrets.SearchItemsAsync(searchAttributes);

            // When any match is locked, the unlocked matches from the search are ignored and the
            // result comes from the locked ones.
            if (locked.Length != 0)
            {
                Log.Debug($"Found {locked.Length} locked items in keychain, will try to unlock.");

                var (unlockedItemPaths, promptPath) = await secrets.UnlockAsync(locked);
                // The loop body returns on its first pass, so this amounts to returning the first
                // directly unlocked item if there is one.
                foreach (var _ in unlockedItemPaths)
                {
                    return Connection.Session.CreateProxy<secrets.DBus.IItem>(ServiceName, unlockedItemPaths.First());
                }
                Log.Debug("Keychain: try show unlock prompt");

                var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);
                var cancelToken = new CancellationTokenSource();
                var dismissed = false;

                try
                {
                    // Subscribing before starting the prompt ensures the Completed signal cannot
                    // arrive before the handler is in place.
                    await prompt.WatchCompletedAsync(output => { dismissed = output.dismissed; cancelToken.Cancel(); }, error => Log.Error($"Keyring prompt threw error {error}")); 
                    // Not awaited; completion is observed through the signal handler instead.
                    _ = prompt.PromptAsync("");
                    // Waits until the Completed handler cancels the token, which makes Task.Delay
                    // throw TaskCanceledException; the catch below is the normal way out of this
                    // wait.
                    await Task.Delay(int.MaxValue, cancelToken.Token);
                }
                catch (TaskCanceledException)
                {
                    Log.Debug("Prompt wait task cancelled");
                }
                // A dismissed prompt leaves the item locked, so there is nothing to read.
                return dismissed ? null : Connection.Session.CreateProxy<secrets.DBus.IItem>(ServiceName, locked.First());
            }
            else
            {
                Log.Debug($"Found {unlocked.Length} unlocked items.");
                return unlocked.Length == 0 ? null : Connection.Session.CreateProxy<secrets.DBus.IItem>(ServiceName, unlocked.First());
            }
        }

        /// <summary>
        /// Returns null when GetItemAsync finds nothing or the unlock prompt was dismissed.
        /// Otherwise it decodes the secret value as UTF-8, matching the encoding used by
        /// StoreItemAsync.
        /// </summary>
        private async Task<string?> GetItemSecretAsync(secrets.DBus.IService secrets, string id, string schema, string type)
        {
            var item = await GetItemAsync(secrets, id, schema, type);
            if (item == null)
            {
                return null;
            }

            // A new session with the 'plain' algorithm is opened on every call, and the secret
            // value arrives as raw bytes.
            var (_, session) = await secrets.OpenSessionAsync("plain", "");
            var (_, _, value, _) = await item.GetSecretAsync(session);

            return Encoding.UTF8.GetString(value);
        }

        /// <summary>
        /// Collects the id attribute of every profile item; items without an id are skipped, and
        /// two items sharing an id give that id twice. May show an unlock prompt.
        /// </summary>
        public List<string> FindProfiles()
        {
            var items = GetItemsOfSchemaAsync(_secretKeyring, ProfileSchema).Result;

            List<string> profileIDs = new List<string>();

            foreach(var item in items)
            {
                if (item.GetAttributesAsync().Result.TryGetValue("id", out var profileID)){
                    profileIDs.Add(profileID);
                }
            }

            return profileIDs;
        }

        /// <summary>
        /// The type must equal the one given to StoreCertificate, because it is part of the search
        /// attributes. Returns null when no certificate matches.
        /// </summary>
        public string FetchCertificate(string id, string type)
        {
            return GetItemSecretAsync(_secretKeyring, id, CertificateSchema, type).Result;
        }

        public void RemoveCertificate(string id, string type)
        {
            // Only the first matching item is found, so this deletes at most one item.
            var item = GetItemAsync(_secretKeyring, id, CertificateSchema, type).Result;

            if (item == null)
            {
                Log.Debug($"Could not remove certificate {id} since it wasn't found in the keychain.");
                return;
            }

            item.DeleteAsync().Wait();
        }

        /// <summary>
        /// Returns null when no password item has this id or an unlock prompt was dismissed.
        /// </summary>
        public string? LoadPassword(string id)
        {
            return GetItemSecretAsync(_secretKeyring, id, PasswordSchema, "Password").Result;
        }

        public string? LoadProfile(string id)
        {
            return GetItemSecretAsync(_secretKeyring, id, ProfileSchema, "Profile").Result;
        }

        public string? LoadOidcRefreshToken(string id)
        {
            // A null id is rejected here before any D-Bus search is made.
            if (id == null)
            {
                Log.Info("Cannot load OIDC refresh token with null ID.");
                return null;
            }

            return GetItemSecretAsync(_secretKeyring, id, RefreshTokenSchema, "RefreshToken").Result;
        }

        /// <summary>
        /// Deletes at most the first matching profile item; a missing profile is not an error.
        /// </summary>
        public void RemoveProfile(string id)
        {
            var item = GetItemAsync(_secretKeyring, id, ProfileSchema, "Profile").Result;

            if(item != null) {
                item.DeleteAsync().Wait();
            }
        }

        /// <summary>
        /// Being an iterator, nothing runs until the result is enumerated. Each item is deleted
        /// only after the consumer moves past its yielded value, so stopping enumeration early
        /// leaves the current item and all later ones in place. Items with no id, or whose secret
        /// is null or empty, are deleted without being returned.
        /// </summary>
        public IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations()
        {
            var items = GetItemsOfSchemaAsync(_secretKeyring, ProfileConfigurationSchema).Result;

            foreach (var item in items)
            {
                if (item.GetAttributesAsync().Result.TryGetValue("id", out var profileConfigurationID))
                {
                    // The secret is read through a fresh search by id and type, not from the
                    // enumerated item itself.
                    var profileConfigurationJson = GetItemSecretAsync(_secretKeyring, profileConfigurationID, ProfileConfigurationSchema, "ProfileConfiguration").Result;
                    if (!string.IsNullOrEmpty(profileConfigurationJson))
                    {
                        yield return (profileConfigurationID, profileConfigurationJson);
                    }
                }
                item.DeleteAsync().Wait();
            }
        }

        public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
        {
            Log.Debug("Storing profile configuration");
            // The identifier becomes the item's id attribute.
            StoreItemAsync(configuringCollectiveIdentifier, data, "ProfileConfiguration", ProfileConfigurationSchema).Wait();
            Log.Debug("Profile configuration has been stored");
        }

        public void RemovePassword(string id)
        {
            var item = GetItemAsync(_secretKeyring, id, PasswordSchema, "Password").Result;

            if(item != null)
            {
                item.DeleteAsync().Wait();
            }
        }

        /// <summary>
        /// An existing profile with the same id is replaced, because StoreItemAsync creates items
        /// with replace set to true.
        /// </summary>
        public void StoreProfile(string id, string profile)
        {
            Log.Debug("Storing profile: " + id);
            StoreItemAsync(id, profile, "Profile", ProfileSchema).Wait();
            Log.Debug("Profile has been stored");
        }

        public void StoreCertificate(string distinguishedName, string type, string base64EncodedCaCertificate)
        {
            Log.Debug("Storing certificate: " + distinguishedName);
            // The distinguished name becomes the id attribute and the caller's type becomes the
            // type attribute, which FetchCertificate and RemoveCertificate must repeat.
            StoreItemAsync(distinguishedName, base64EncodedCaCertificate, type, CertificateSchema).Wait();
            Log.Debug("Certificate has been stored");
        }

        public void StorePassword(string id, string password)
        {
            StoreItemAsync(id, password, "Password", PasswordSchema).Wait();
        }

        public void StoreOidcRefreshToken(string id, string token)
        {
            StoreItemAsync(id, token, "RefreshToken", RefreshTokenSchema).Wait();
        }

        public void RemoveOidcRefreshToken(string id)
        {
            var item = GetItemAsync(_secretKeyring, id, RefreshTokenSchema, "RefreshToken").Result;

            if (item != null)
            {
                item.DeleteAsync().Wait();
            }
        }

        /// <summary>
        /// Tries the 'login' alias, then 'default'; only a DBusException moves on to the next step.
        /// If both fail, it asks the service to create a collection under the 'default' alias and
        /// returns null when the creation prompt is dismissed.
        /// </summary>
        private async Task<secrets.DBus.ICollection?> GetUserKeyringAsync()
        {
            Log.Debug("Opening Keyring 'login'.");
            try
            {
                return await GetKeyringAsync("login");
            }
            catch (DBusException exception)
            {
                Log.Debug($"Failed to open keyring 'login'. {exception.Message}");
                try
                {
                    Log.Debug("Trying 'default' instead.");
                    return await GetKeyringAsync("default");
                }
                catch (DBusException defaultException)
                {
                    Log.Debug($"'default' also failed. {defaultException.Message}");

                    var properties = new Dictionary<string, object>
                    {
                        { CollectionLabelSchema, "Default keyring" }
                    };
                    // Under the Secret Service API, the returned collection path is "/" when a
                    // prompt is needed, and the real path arrives later as the prompt's result.
                    var (collectionPath, promptPath) = await _secretKeyring.CreateCollectionAsync(properties, "default");

                    Log.Debug("Keyring: try show create prompt");
                    var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);
                    var cancelToken = new CancellationTokenSource();

                    try
                    {
                        // A completed prompt's result is the new collection's path.
                        await prompt.WatchCompletedAsync(output => { collectionPath = output.dismissed ? "/" : (ObjectPath)output.result; cancelToken.Cancel(); }, error => Log.Error($"Keyring prompt threw error {error}"));
                        _ = prompt.PromptAsync("");
                        // The handler cancels the token on completion, so this delay throws and
                        // control reaches the catch below.
                        await Task.Delay(int.MaxValue, cancelToken.Token);

                        return Connection.Session.CreateProxy<secrets.DBus.ICollection>(ServiceName, collectionPath);
                    }
                    catch (TaskCanceledException)
                    {
                        Log.Debug("Prompt wait task was cancelled");
                        // A dismissed prompt left "/" in collectionPath, which maps to null here.
                        return collectionPath == "/" ? null : Connection.Session.CreateProxy<secrets.DBus.ICollection>(ServiceName, collectionPath);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the alias to a collection path and, if that collection is locked, asks the
        /// service to unlock it. A DBusException thrown here is what GetUserKeyringAsync catches to
        /// try the next alias.
        /// </summary>
        private async Task<secrets.DBus.ICollection?> GetKeyringAsync(string alias)
        {
            var collectionPath = await _secretKeyring.ReadAliasAsync(alias).ConfigureAwait(false);
            var collection = Connection.Session.CreateProxy<secrets.DBus.ICollection>(ServiceName, collectionPath);
            if (await collection.GetLockedAsync().ConfigureAwait(false))
            {
                var unlockedCollections = await _secretKeyring.UnlockAsync(new ObjectPath[] { collectionPath }).ConfigureAwait(false);
                var promptPath = unlockedCollections.Item2;

                // The lock state is read again after UnlockAsync, so a prompt is shown only when
                // the collection is still locked.
                if (await collection.GetLockedAsync().ConfigureAwait(false))
                {
                    Log.Debug("Keychain: try show unlock prompt");

                    var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);
                    var cancelToken = new CancellationTokenSource();

                    try
                    {
                        // The outcome of the prompt is not inspected; the collection is returned
                        // whether or not it was dismissed.
                        await prompt.WatchCompletedAsync(output => { cancelToken.Cancel(); }, error => Log.Error($"Keyring prompt threw error {error}"));
                        _ = prompt.PromptAsync("");
                        await Task.Delay(int.MaxValue, cancelToken.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        Log.Debug("Prompt wait task was cancelled");
                    }
                }
            }

            return collection;
        }

        /// <summary>
        /// Creates an item in the user's collection holding the secret as UTF-8 text. For example,
        /// an application name of "Client", type "Password" and id "vpn1" give the label "Client
        /// (Password:vpn1)".
        /// </summary>
        private async Task StoreItemAsync(string id, string secretToStore, string type, string schema)
        {
            var attributes = new Dictionary<string, string> {
                { "id", id},
                { "type", type},
                { "xdg:schema", schema }
            };

            var label = $"{_applicationName} ({type}:{id})";
            Log.Debug("Storing " + label + ".");
            var properties = new Dictionary<string, object>
            {
                { LabelSchema, label },
                { AttributeSchema, attributes }
            };

            // Resolved again on every store, so each store may itself trigger unlock or create
            // prompts.
            var userKeyring = await GetUserKeyringAsync();
            // Tuple layout is session path, parameters, value and content type; the parameters are
            // empty because the session uses the plain algorithm.
            var secret = (
                (await _secretKeyring.OpenSessionAsync("plain", "").ConfigureAwait(false)).Item2,
                Encoding.UTF8.GetBytes(""),
                Encoding.UTF8.GetBytes(secretToStore),
                "text/plain"
            );

            Log.Debug("Creating a secret item.");
            (ObjectPath, ObjectPath)? itemPath = null;
            if (userKeyring is not null)
                itemPath = await userKeyring.CreateItemAsync(properties, secret, true).ConfigureAwait(false);

            // Sets the item's Type property to the schema name after creation.
            await Connection.Session.CreateProxy<secrets.DBus.IItem>(ServiceName, itemPath.HasValue ? itemPath.Value.Item1 : null).SetTypeAsync(schema).ConfigureAwait(false);
            Log.Debug(label + " is stored.");
        }

        /// <summary>
        /// Collects all items of one schema regardless of id or type. It includes unlocked matches
        /// plus locked ones, which are either unlocked directly or, if none were, added after a
        /// prompt that was not dismissed.
        /// </summary>
        private async Task<List<secrets.DBus.IItem>> GetItemsOfSchemaAsync(secrets.DBus.IService secrets, string schema)
        {
            Log.Debug("Searching for items with schema: " + schema);
            var searchAttributes = new Dictionary<string, string>
            {
                { "xdg:schema", schema }
            };

            // Searching by schema alone matches items of every id and type.
            var (unlocked, locked) = await secrets.SearchItemsAsync(searchAttributes);

            List<secrets.DBus.IItem> items = new List<secrets.DBus.IItem>();

            if (locked.Length != 0)
            {
                Log.Debug($"Found {locked.Length} locked items in keychain, will try to unlock.");
                var (unlockedItemPaths, promptPath) = await secrets.UnlockAsync(locked);
                // Items the service could unlock without user interaction are added right away.
                foreach (var path in unlockedItemPaths)
                {
                    var item = Connection.Session.CreateProxy<secrets.DBus.IItem>(ServiceName, path);
                    items.Add(item);
                }

                // The prompt is shown only when nothing was unlocked directly; if some locked
                // items were unlocked and others not, the rest are left out.
                if (unlockedItemPaths.Length == 0)
                {
                    Log.Debug("Keychain: try show unlock prompt");
                    var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);

                    var cancelToken = new CancellationTokenSource();
                    var dismissed = false;

                    try
                    {
                        await prompt.WatchCompletedAsync(output => { dismissed = output.dismissed; cancelToken.Cancel(); }, error => Log.Error($"Keyring prompt threw error {error}"));
                        _ = prompt.PromptAsync("");
                        await Task.Delay(int.MaxValue, cancelToken.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        Log.Debug("Prompt wait task was cancelled");
                    }


                    // After a prompt that was not dismissed, every originally locked path is
                    // added; a dismissed prompt adds none.
                    foreach (var path in dismissed ? [] : locked)
                    {
                        var item = Connection.Session.CreateProxy<secrets.DBus.IItem>(ServiceName, path);
                        items.Add(item);
                    }
                }
            }

            Log.Debug($"Found {unlocked.Length} unlocked items in keychain.");
            // Items that were unlocked already in the search come last, after any that had to be
            // unlocked.
            foreach (var path in unlocked)
            {
                var item = Connection.Session.CreateProxy<secrets.DBus.IItem>(ServiceName, path);
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Proxy interface for the Secret Service Prompt object. WatchCompletedAsync subscribes to
        /// the Completed signal, which gives a dismissed flag and a result value, such as the new
        /// collection's path after a create prompt.
        /// </summary>
        [DBusInterface("org.freedesktop.Secret.Prompt")]
        public interface ISecretPrompt : IDBusObject
        {
            Task PromptAsync(string windowId);

            Task DismissAsync();

            Task<IDisposable> WatchCompletedAsync(Action<(bool dismissed, object result)> handler, Action<Exception>? onError = null);
        }
    }
}
