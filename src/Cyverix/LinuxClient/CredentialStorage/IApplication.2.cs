/*
 * Tmds.DBus proxy contract for org.freedesktop.Application; each Task method maps to the D-Bus
 * method of the same name without the Async suffix.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Cyverix.LinuxClient.CredentialStorage
{
    [DBusInterface("org.freedesktop.Application")]
    interface IApplication : IDBusObject
    {
        Task ActivateAsync(IDictionary<string, object> PlatformData);
        Task OpenAsync(string[] Uris, IDictionary<string, object> PlatformData);
        Task ActivateActionAsync(string ActionName, object[] Parameter, IDictionary<string, object> PlatformData);
    }
}
