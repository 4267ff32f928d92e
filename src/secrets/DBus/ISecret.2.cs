/*
 * Tmds.DBus proxy for the org.freedesktop.impl.portal.Secret backend. RetrieveSecretAsync hands
 * the backend a file descriptor through CloseSafeHandle, which the backend writes the secret to.
 * The call returns a response code with a results dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log = Shared.Debug.Log;
using Tmds.DBus;

namespace secrets.DBus;

[DBusInterface("org.freedesktop.impl.portal.Secret")]
interface ISecret : IDBusObject
{
    Task<(uint response, IDictionary<string, object> results)> RetrieveSecretAsync(ObjectPath Handle, string AppId, CloseSafeHandle Fd, IDictionary<string, object> Options);
    Task<T> GetAsync<T>(string prop);
    Task<SecretProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}
