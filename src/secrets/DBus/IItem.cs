/*
 * Proxy for one Secret Service item that reads or replaces its secret through a session, deletes
 * the item and exposes its properties.
 */
using System;
using System.Threading.Tasks;
using Tmds.DBus;

namespace secrets.DBus;

[DBusInterface("org.freedesktop.Secret.Item")]
interface IItem : IDBusObject
{
    Task<ObjectPath> DeleteAsync();
    /// <summary>
    /// Session is a path opened on the service, and Value is encrypted under it unless that session
    /// is plain.
    /// </summary>
    Task<(ObjectPath Session, byte[] Parameters, byte[] Value, string ContentType)> GetSecretAsync(ObjectPath Session);
    Task SetSecretAsync((ObjectPath Session, byte[] Parameters, byte[] Value, string ContentType) Secret);
    Task<T> GetAsync<T>(string prop);
    Task<ItemProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}
