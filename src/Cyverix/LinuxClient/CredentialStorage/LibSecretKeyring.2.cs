/*
 * Stores and reads this application's secrets (passwords, certificates, profiles, profile
 * configurations and refresh tokens) in the freedesktop Secret Service over the D-Bus session bus,
 * using Tmds.DBus proxies. TryOpen builds the service proxy, resolves or creates the user's
 * collection and preloads every profile; the public methods then block on private async helpers
 * with .Result or .Wait(). Each item is keyed by the attributes xdg:schema, id and type:
 * GetItemAsync finds one match, GetItemsOfSchemaAsync lists all items of a schema, and
 * StoreItemAsync creates or replaces one. When items or the collection are locked, the code asks
 * the service to unlock them and, if a prompt is needed, shows it and waits for its Completed
 * signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using secrets.DBus;
using Tmds.DBus;
using Shared.Debug;

namespace Cyverix.LinuxClient.CredentialStorage
{
    /// <summary>
    /// Provides access to gnome-keyring by specifying a custom usage of secrets.
    ///
    /// Spec: https://specifications.freedesktop.org/secret-service/latest/re01.html
    /// </summary>
    public class LibSecretKeyring : ILinuxKeyring {
        /// <summary>
        /// Bus name used for the service proxy and for every item, collection and prompt proxy
        /// created below.
        /// </summary>
        private const string ServiceName = "org.freedesktop.secrets";
        private const string ProfileSchema = "org.torlavio.evsatixxdp.profile.schema";
        private const string ProfileConfigurationSchema = "org.torlavio.evsatixxdp.profile.configurations.schema";

        /// <summary>
        /// Proxy contract for a Secret Service prompt object: PromptAsync shows the dialog, and
        /// WatchCompletedAsync subscribes to its Completed signal, which carries the dismissed flag
        /// and a result value.
        /// </summary>
        [DBusInterface("org.freedesktop.Secret.Prompt")]
        public interface ISecretPrompt : IDBusObject
        {
            Task PromptAsync(string windowId);
            Task DismissAsync();
            Task<IDisposable> WatchCompletedAsync(Action<(bool dismissed, object result)> handler, Action<Exception> onError = null);
        }

        /// <summary>
        /// Proxy for the service object at /org/freedesktop/secrets; it serves searches, unlocks,
        /// sessions and collection creation.
        /// </summary>
        private readonly IService _secretKeyring;
        /// <summary>
        /// Used only to build the human-readable item label in StoreItemAsync.
        /// </summary>
        private readonly string _applicationName;

        private const string PasswordSchema =    "org.torlavio.evsatixxdp.password.schema";
        private const string CertificateSchema = "org.torlavio.evsatixxdp.certificate.schema";
        private const string RefreshTokenSchema = "org.torlavio.evsatixxdp.token.schema";
        /// <summary>
        /// Property keys for the dictionaries passed to CreateItemAsync and CreateCollectionAsync,
        /// named after the Secret Service property names.
        /// </summary>
        private const string AttributeSchema = "org.freedesktop.Secret.Item.Attributes";
        private const string LabelSchema = "org.freedesktop.Secret.Item.Label";
        private const string CollectionLabelSchema = "org.freedesktop.Secret.Collection.Label";

        /// <summary>
        /// Private, so instances come only from TryOpen, after a collection has been resolved.
        /// </summary>
        private LibSecretKeyring(string applicationName, IService secretKeyring) {
            _applicationName = applicationName;
            _secretKeyring = secretKeyring;
        }

        /// <summary>
        /// Returns true with a keyring only after the user collection is resolved and profiles are
        /// loaded; returns false when the creation prompt is dismissed or when connecting fails.
        /// Because the async work is awaited through .Result, its failures arrive wrapped in
        /// AggregateException, which is why that type is in the filter; any other exception type
        /// propagates to the caller.
        /// </summary>
        public static bool TryOpen(string applicationName, out ILinuxKeyring keyring) {
            try {
                var secretKeyring = Connection.Session.CreateProxy<IService>(ServiceName, "/org/freedesktop/secrets");
                var ring = new LibSecretKeyring(applicationName, secretKeyring);

                // If we couldn't create a default credential store, then no keyring is available
                var defaultCollection = ring.GetUserKeyringAsync().Result;
                // Null comes back from GetUserKeyringAsync only when the prompt to create a new
                // collection was dismissed.
                if (defaultCollection == null)
                {
                    keyring = null;
                    return false;
                }

                // Load all profiles from the gnome keyring
                var profiles = ring.FindProfiles();
                // The loaded secrets are discarded; the loop's effect is the per-profile lookups
                // and any unlock prompts they raise while the keyring is being opened.
                foreach (var profileId in profiles)
                {
                    var _ = ring.LoadProfile(profileId);
                }

                keyring = ring;
            }
            catch (Exception e) when (e is ConnectException || e is ProtocolException || e is AggregateException)
            {
                // If connecting to service throws an error, then no keyring is available
                Log.Error("Error when opening gnome-keyring: " + e.Message);
                keyring = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches on all three attributes and returns a proxy for one match, or null. Locked
        /// matches take priority: with locked [A] and unlocked [B], the locked branch runs, and if
        /// UnlockAsync releases A at once, A is returned and B is never looked at.
        /// </summary>
        private static async Task<IItem> GetItemAsync(IService secrets, string id, string schema, string type)
        {
            Log.Debug($"Searching for item with schema: {schema} id: {id} and type: {type}");
            var dict = new Dictionary<string, string>
            {
                { "xdg:schema", schema},
                { "id", id },
                { "type", type },
            };

            // The service splits the matching object paths into those already unlocked and those
            // still locked.
            var (unlocked, locked) = await secrets.SearchItemsAsync(dict);
            if (locked.Length > 0)
            {
                Log.Debug($"Found {locked.Length} locked items in keychain, will try to unlock.");
                var (potentiallyUnlocked, promptPath) = await secrets.UnlockAsync(locked);

                // The loop returns on its first pass, so this returns the first path that unlocked
                // without interaction, if there is one.
                foreach (var path in potentiallyUnlocked)
                {
                    // No need for a prompt, the item was unlocked.
                    return Connection.Session.CreateProxy<IItem>(ServiceName, path);
                }
                
                Log.Debug("Keychain: try show unlock prompt");
                // Reached when nothing unlocked without interaction; promptPath comes from the
                // UnlockAsync reply.
                var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);

                // The wait works by cancellation: the Completed handler cancels this source, which
                // ends the pending Task.Delay with a TaskCanceledException.
                var source = new System.Threading.CancellationTokenSource();
                var dismissed = false;
                try
                {
                    // The Completed subscription is made before the prompt is shown, so the signal
                    // cannot arrive before a handler exists.
                    await prompt.WatchCompletedAsync(output =>
                    {
                        dismissed = output.dismissed;
                        source.Cancel();
                    }, error => Log.Error($"Keyring prompt threw error {error}"));
                    prompt.PromptAsync("");

                    // int.MaxValue milliseconds is about 24.8 days, so in practice the wait lasts
                    // until the handler cancels it.
                    await Task.Delay(int.MaxValue, source.Token);
                }
                catch (TaskCanceledException)
                {
                    Log.Debug("Prompt wait task cancelled");
                }
                // Returns the first locked path once the prompt was confirmed; a dismissed prompt
                // leaves it locked, so there is nothing to read.
                return dismissed ? null : Connection.Session.CreateProxy<IItem>(ServiceName, locked.First());
            }
            else
            {
                Log.Debug($"Found {unlocked.Length} unlocked items.");
                // When several unlocked items match, only the first path is used.
                return unlocked.Length == 0 ? null : Connection.Session.CreateProxy<IItem>(ServiceName, unlocked.First());
            }
        }

        /// <summary>
        /// Returns null when no item matches; otherwise decodes the secret bytes as UTF-8, which
        /// matches the encoding StoreItemAsync uses when writing.
        /// </summary>
        private async Task<string> GetItemSecretAsync(IService secrets, string id, string schema, string type)
        {
            var item = await GetItemAsync(secrets, id, schema, type);
            if (item == null)
            {
                return null;
            }

            // A new "plain" session (no transport encryption, empty input) is opened per call; its
            // object path is what GetSecretAsync needs.
            var (_, result) = await secrets.OpenSessionAsync("plain", "");
            // The secret tuple is (session, parameters, value, content type); only the value bytes
            // are used.
            var (_, _, secretBytes, _) = await item.GetSecretAsync(result);
            return Encoding.UTF8.GetString(secretBytes);
        }

        /// <summary>
        /// Collects the id attribute of every profile item; items without an id are skipped, and
        /// ids that appear twice are kept twice.
        /// </summary>
        public List<string> FindProfiles()
        {
            var authProfileItems = GetItemsOfSchemaAsync(_secretKeyring, ProfileSchema).Result;
            var profiles = new List<string>();
            foreach (var profile in authProfileItems)
            {
                var attributes = profile.GetAttributesAsync().Result;
                if (attributes.TryGetValue("id", out var id))
                {
                    profiles.Add(id);
                }
            }
            return profiles;
        }

        /// <summary>
        /// The type attribute is part of the lookup key, so two certificates sharing an id stay
        /// distinct when their types differ.
        /// </summary>
        public string FetchCertificate(string id, string type)
        {
            return GetItemSecretAsync(_secretKeyring, id, CertificateSchema, type).Result;
        }

        /// <summary>
        /// A missing certificate is logged and ignored instead of raising an error.
        /// </summary>
        public void RemoveCertificate(string id, string type)
        {
            var item = GetItemAsync(_secretKeyring, id, CertificateSchema, type).Result;
            if (item == null)
            {
                Log.Debug($"Could not remove certificate {id} since it wasn't found in the keychain.");
                return;
            }
            item.DeleteAsync().Wait();
        }

        /// <summary>
        /// The fixed type strings here must match those used by the corresponding Store methods,
        /// because lookups match all three attributes.
        /// </summary>
        public string LoadPassword(string id) 
            => GetItemSecretAsync(_secretKeyring, id, PasswordSchema, "Password").Result;

        public string LoadProfile(string id) 
            => GetItemSecretAsync(_secretKeyring, id, ProfileSchema, "Profile").Result;

        public string LoadOidcRefreshToken(string id) 
            => GetItemSecretAsync(_secretKeyring, id, RefreshTokenSchema, "RefreshToken").Result;


        /// <summary>
        /// The null-conditional makes removing a profile that is not stored a no-op.
        /// </summary>
        public void RemoveProfile(string id) => (GetItemAsync(_secretKeyring, id, ProfileSchema, "Profile").Result)?.DeleteAsync().Wait();
        /// <summary>
        /// An iterator, so nothing runs until it is enumerated; each item is deleted only when the
        /// consumer asks for the next element. Items with a missing id or an empty secret are
        /// deleted without being yielded, and an enumeration stopped after a yield leaves that item
        /// and the rest in place.
        /// </summary>
        public IEnumerable<(string id, string data)> GetAndDeleteProfileConfigurations()
        {
            // Get all ProfileConfigurationSchemas
            var items = GetItemsOfSchemaAsync(_secretKeyring, ProfileConfigurationSchema).Result;
            // Return the data
            foreach (var item in items)
            {
                var attributes = item.GetAttributesAsync().Result;
                if (attributes.TryGetValue("id", out var id))
                {
                    // The secret is read through a fresh search on id, this schema and the
                    // "ProfileConfiguration" type, not from the item proxy in hand.
                    var data = GetItemSecretAsync(_secretKeyring, id, ProfileConfigurationSchema, "ProfileConfiguration").Result;
                    if (!string.IsNullOrEmpty(data))
                    {
                        yield return (id, data);
                    }
                }
                // Delete the item
                item.DeleteAsync().Wait();
            }
        }
        /// <summary>
        /// The identifier becomes the item's id attribute, which GetAndDeleteProfileConfigurations
        /// later reads back.
        /// </summary>
        public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
        {
            Log.Debug("Storing profile configuration");
            StoreItemAsync(configuringCollectiveIdentifier, data, "ProfileConfiguration", ProfileConfigurationSchema).Wait();
            Log.Debug("Profile configuration has been stored");
        }
        public void RemovePassword(string id) => (GetItemAsync(_secretKeyring, id, PasswordSchema, "Password").Result)?.DeleteAsync().Wait();

        public void StoreProfile(string id, string profile)
        {
            Log.Debug("Storing profile: " + id);
            StoreItemAsync(id, profile, "Profile", ProfileSchema).Wait();
            Log.Debug("Profile has been stored");
        }

        /// <summary>
        /// The caller-supplied type becomes part of the key, so FetchCertificate and
        /// RemoveCertificate must be given the same type to find this item.
        /// </summary>
        public void StoreCertificate(string distinguishedName, string type, string base64EncodedCaCertificate)
        {
            Log.Debug("Storing certificate: " + distinguishedName);
            StoreItemAsync(distinguishedName, base64EncodedCaCertificate, type, CertificateSchema).Wait();
            Log.Debug("Certificate has been stored");
        }

        public void StorePassword(string id, string password) 
            => StoreItemAsync(id, password, "Password", PasswordSchema).Wait();

        public void StoreOidcRefreshToken(string id, string token) 
            => StoreItemAsync(id, token, "RefreshToken", RefreshTokenSchema).Wait();

        public void RemoveOidcRefreshToken(string id) => (GetItemAsync(_secretKeyring, id, RefreshTokenSchema, "RefreshToken").Result)?.DeleteAsync().Wait();


        /// <summary>
        /// Tries the "login" alias, then "default", and finally creates a collection with the alias
        /// "default" and the label "Default keyring". Failures are caught as AggregateException
        /// because GetKeyringAsync blocks on .Result. It returns null only when the creation prompt
        /// is dismissed.
        /// </summary>
        private async Task<ICollection> GetUserKeyringAsync()
        {
            Log.Debug("Opening Keyring 'login'.");
            try
            {
                // Generic login, keychain "login", is used by this application.
                return await GetKeyringAsync("login");
            }
            catch (AggregateException e)
            {
                Log.Debug("Failed to open keyring 'login'. " + e.InnerException?.Message);
                try
                {
                    Log.Debug("Trying 'default' instead.");
                    // Alternatively our application could try the default keychain 
                    return await GetKeyringAsync("default");
                }
                catch (AggregateException eInner)
                {
                    Log.Debug("'default' also failed. " + eInner.InnerException?.Message);
                    
                    var dict = new Dictionary<string, object>
                    {
                        {CollectionLabelSchema, "Default keyring"}
                    };
                    // The reply carries a collection path and a prompt path; the code goes on to
                    // show the prompt and takes the final collection path from the prompt's
                    // result.
                    var (collectionPath, promptPath) = await _secretKeyring.CreateCollectionAsync(dict, "default");
            
                    Log.Debug("Keyring: try show create prompt");
                    var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);
            
                    var cancelToken = new System.Threading.CancellationTokenSource();
                    try
                    {
                        // Start the prompt process, no point in continuing until it is complete.
                        await prompt.WatchCompletedAsync(output =>
                        {
                            // A completed prompt's result is the new collection's path.
                            collectionPath = output.dismissed ? "/" : (ObjectPath)output.result;
                            // Ends the Task.Delay below, so control always goes to the catch block
                            // once the prompt completes.
                            cancelToken.Cancel();
                        }, error =>  Log.Error($"Keyring prompt threw error {error}"));
                        prompt.PromptAsync("");

                        await Task.Delay(int.MaxValue, cancelToken.Token);
                        // Reached only if the delay runs out without the Completed signal.
                        return Connection.Session.CreateProxy<ICollection>(ServiceName, collectionPath);
                    }
                    catch (TaskCanceledException)
                    {
                        Log.Debug("Prompt wait task was cancelled");
                        // Reached whenever the create prompt completes; a dismissed one created
                        // no keyring, so TryOpen reports that none is available.
                        return collectionPath == "/" ? null : Connection.Session.CreateProxy<ICollection>(ServiceName, collectionPath);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the alias to a collection path, and if the collection is locked, asks the
        /// service to unlock it, showing a prompt when it is still locked. The collection proxy is
        /// returned whether or not the prompt was confirmed; its Locked state is not checked again
        /// afterwards.
        /// </summary>
        private async Task<ICollection> GetKeyringAsync(string alias)
        {
            var collectionPath = _secretKeyring.ReadAliasAsync(alias).Result;
            var collection = Connection.Session.CreateProxy<ICollection>(ServiceName, collectionPath);

            var isLocked = collection.GetLockedAsync().Result;
            if (isLocked)
            {
                var (potentiallyUnlocked, promptPath) = _secretKeyring.UnlockAsync(new[] { collectionPath }).Result;

                // Whether a prompt is needed is decided by reading Locked again, not by inspecting
                // potentiallyUnlocked.
                isLocked = collection.GetLockedAsync().Result;
                if (isLocked)
                {
                    Log.Debug("Keychain: try show unlock prompt");
                    var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);
                    var cancelToken = new System.Threading.CancellationTokenSource();
                    var dismissed = false;

                    // Start the prompt process, no point in continuing until it is complete.
                    try
                    {
                        await prompt.WatchCompletedAsync(output =>
                        {
                            dismissed = output.dismissed;
                            cancelToken.Cancel();
                        }, error => Log.Error($"Keyring prompt threw error {error}"));
                        prompt.PromptAsync("");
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
        /// Builds the id/type/schema attributes that the lookups match on and creates the item with
        /// replace set to true, so storing the same triple again overwrites the earlier item. Each
        /// call resolves the user keyring again, which may raise an unlock or create prompt.
        /// </summary>
        private async Task StoreItemAsync(string id, string secretToStore, string type, string schema)
        {
            var attributes = new Dictionary<string, string>
            {
                { "id", id },
                { "type", type },
                { "xdg:schema", schema },
            };

            // Unique label, but not used for anything aside from dialogs and graphical tools.
            var label = $"{_applicationName} ({type}:{id})";
            // The label takes the form "name (type:id)", e.g. "app (Password:alice)" for
            // application "app" storing a password for "alice".
            Log.Debug("Storing " + label + ".");

            var dict = new Dictionary<string, object>
            {
                {LabelSchema, label},
                {AttributeSchema, attributes},
            };

            var collection = await GetUserKeyringAsync();

            // We'll assume 'plain' can be used, should be fine if the login keyring is used.
            var session = _secretKeyring.OpenSessionAsync("plain", "").Result;

            // Secret value to store
            var secret = (session.Item2, Encoding.UTF8.GetBytes(""), Encoding.UTF8.GetBytes(secretToStore), "text/plain");

            Log.Debug("Creating a secret item.");
            // CreateItemAsync returns the new item path together with a prompt path; only the item
            // path is used.
            var itemPath = collection.CreateItemAsync(dict, secret, true).Result.item;
            
            var item = Connection.Session.CreateProxy<IItem>(ServiceName, itemPath);
            // Sets the item's Type property to the schema name, in addition to the xdg:schema
            // attribute that searches use.
            await item.SetTypeAsync(schema);
            
            Log.Debug(label + " is stored.");
        }

        /// <summary>
        /// Searches on xdg:schema alone and returns proxies for unlocked items plus any locked ones
        /// that become readable. Example: with locked [A, B], an UnlockAsync reply of [A] adds only
        /// A and shows no prompt, leaving B out; a reply of [] shows the prompt, and then both A
        /// and B are added if it is confirmed, or neither if it is dismissed.
        /// </summary>
        private async Task<List<IItem>> GetItemsOfSchemaAsync(IService secrets, string schema)
        {
            Log.Debug("Searching for items with schema: " + schema);
            var dict = new Dictionary<string, string>
            {
                { "xdg:schema", schema}
            };

            var (unlocked, locked) = await secrets.SearchItemsAsync(dict);

            var items = new List<IItem>();
            if (locked.Length > 0)
            {
                Log.Debug($"Found {locked.Length} locked items in keychain, will try to unlock.");
                var (potentiallyUnlocked, promptPath) = await secrets.UnlockAsync(locked);
                foreach (var path in potentiallyUnlocked)
                {
                    // No need for a prompt, the item was unlocked.
                    var item = Connection.Session.CreateProxy<IItem>(ServiceName, path);
                    items.Add(item);
                }

                // Unlock failed, prompt for unlock.
                if (potentiallyUnlocked.Length == 0)
                { 
                    Log.Debug("Keychain: try show unlock prompt");
                    var prompt = Connection.Session.CreateProxy<ISecretPrompt>(ServiceName, promptPath);
                    var cancelToken = new System.Threading.CancellationTokenSource();
                    var dismissed = false;

                    // Start the prompt process, no point in continuing until it is complete.
                    try
                    {
                        await prompt.WatchCompletedAsync(output =>
                        {
                            dismissed = output.dismissed;
                            cancelToken.Cancel();
                        }, error =>  Log.Error($"Keyring prompt threw error {error}"));

                        prompt.PromptAsync("");
                        await Task.Delay(int.MaxValue, cancelToken.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        Log.Debug("Prompt wait task was cancelled");
                    }

                    // Retry locked items, with unlock prompt completed and not dismissed.
                    foreach (var path in dismissed ? [] : locked)
                    {
                        // These paths are added without checking that the prompt actually unlocked
                        // them.
                        var item = Connection.Session.CreateProxy<IItem>(ServiceName, path);
                        items.Add(item);
                    }
                }
            }
            // Unlocked items are appended after any unlocked locked ones, so they come last in the
            // returned list.
            Log.Debug($"Found {unlocked.Length} unlocked items in keychain.");
            foreach (var path in unlocked)
            {
                // No need for a prompt, the item was unlocked.
                var item = Connection.Session.CreateProxy<IItem>(ServiceName, path);
                items.Add(item);
            }
            return items;
        }
    }
}
