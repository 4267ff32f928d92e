/*
 * Proxy for the desktop portal's secret backend. The backend writes an application's secret into
 * the supplied file descriptor instead of returning it in the reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace secrets.DBus;

[DBusInterface("org.freedesktop.impl.portal.Secret")]
interface ISecret : IDBusObject
{
    Task<(uint Value1, IDictionary<string, object> Value2)> RetrieveSecretAsync(ObjectPath Handle, string AppId, CloseSafeHandle Fd, IDictionary<string, object> Options);
    Task<T> GetAsync<T>(string prop);
    Task<SecretProperties> GetAllAsync();
    Task SetAsync(string prop, object val);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}
