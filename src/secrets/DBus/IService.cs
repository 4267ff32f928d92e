/*
 * Declares the Secret Service D-Bus interface that Tmds.DBus turns into a proxy. Each Async method
 * maps to one D-Bus call and returns that call's out values as a tuple.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace secrets.DBus;

/// <summary>
/// Method names without Async must match the org.freedesktop.Secret.Service members.
/// </summary>
[DBusInterface("org.freedesktop.Secret.Service")]
interface IService : IDBusObject
{
    Task<(object Output, ObjectPath Result)> OpenSessionAsync(string Algorithm, object Input);
    Task<(ObjectPath Collection, ObjectPath Prompt)> CreateCollectionAsync(IDictionary<string, object> Properties, string Alias);
    Task<(ObjectPath[] Unlocked, ObjectPath[] Locked)> SearchItemsAsync(IDictionary<string, string> Attributes);
    Task<(ObjectPath[] Unlocked, ObjectPath Prompt)> UnlockAsync(ObjectPath[] Objects);
    Task<ObjectPath> ReadAliasAsync(string Name);
    /// <summary>
    /// Reads the D-Bus property with the given name.
    /// </summary>
    Task<T> GetAsync<T>(string prop);
}
