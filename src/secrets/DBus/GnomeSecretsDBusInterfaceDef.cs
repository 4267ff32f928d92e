/*
 * Tmds.DBus proxy contracts for the freedesktop Secret Service Collection and Item interfaces. The
 * secret tuple follows the spec's Secret struct: session path, algorithm parameters, possibly
 * encrypted value and content type. Calls that may need user confirmation return a prompt path,
 * which the spec sets to "/" when no prompt is needed. The Get, GetAll, Set and WatchProperties
 * members reach the object's D-Bus properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log = Shared.Debug.Log;
using Tmds.DBus;

namespace secrets.DBus;

[DBusInterface("org.freedesktop.Secret.Collection")]
interface ICollection : IDBusObject
{
    Task<ObjectPath> DeleteAsync();
    Task<ObjectPath[]> SearchItemsAsync(IDictionary<string, string> Attributes);
    /// <summary>
    /// Per the Secret Service spec, Replace true overwrites an existing item with the same
    /// attributes instead of adding another.
    /// </summary>
    Task<(ObjectPath item, ObjectPath prompt)> CreateItemAsync(IDictionary<string, object> Properties, (ObjectPath session, byte[] parameters, byte[] value, string contentType) Secret, bool Replace);
    Task<IDisposable> WatchItemCreatedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchItemDeletedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchItemChangedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
    Task<T> GetAsync<T>(string prop);
    Task<CollectionProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

[DBusInterface("org.freedesktop.Secret.Item")]
interface IItem : IDBusObject
{
    Task<ObjectPath> DeleteAsync();
    /// <summary>
    /// The session argument sets how the returned value is encoded, and the returned tuple carries
    /// that same session.
    /// </summary>
    Task<(ObjectPath session, byte[] parameters, byte[] value, string contentType)> GetSecretAsync(ObjectPath Session);
    Task SetSecretAsync((ObjectPath session, byte[] parameters, byte[] value, string contentType) Secret);
    Task<T> GetAsync<T>(string prop);
    Task<ItemProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}
