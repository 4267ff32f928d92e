/*
 * Tmds.DBus proxy for the standard org.freedesktop.Application interface, used to activate an
 * application, open URIs in it or trigger a named action.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Cyverix.LinuxClient.CredentialStorage;

[DBusInterface("org.freedesktop.Application")]
interface IApplication : IDBusObject
{
    Task ActivateAsync(IDictionary<string, object> PlatformData);
    Task OpenAsync(string[] Uris, IDictionary<string, object> PlatformData);
    Task ActivateActionAsync(string ActionName, object[] Parameter, IDictionary<string, object> PlatformData);
}
