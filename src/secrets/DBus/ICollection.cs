/*
 * Proxy for a Secret Service collection that searches and creates items, deletes the collection,
 * watches item signals and reads or writes its properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace secrets.DBus;

[DBusInterface("org.freedesktop.Secret.Collection")]
interface ICollection : IDBusObject
{
    Task<ObjectPath> DeleteAsync();
    Task<ObjectPath[]> SearchItemsAsync(IDictionary<string, string> Attributes);
    /// <summary>
    /// Returns the new item's path and a prompt path. When the service needs user confirmation, the
    /// item path is "/" and the prompt must be completed first. Replace overwrites an existing item
    /// that has the same attributes.
    /// </summary>
    Task<(ObjectPath Path, ObjectPath Prompt)> CreateItemAsync(IDictionary<string, object> Properties, (ObjectPath Session, byte[] Parameters, byte[] Value, string ContentType) Secret, bool Replace);
    Task<IDisposable> WatchItemCreatedAsync(Action<ObjectPath> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchItemDeletedAsync(Action<ObjectPath> handler, Action<Exception>? onError = null);
    Task<IDisposable> WatchItemChangedAsync(Action<ObjectPath> handler, Action<Exception>? onError = null);
    Task<T> GetAsync<T>(string prop);
    Task<CollectionProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}
