/*
 * Tmds.DBus proxy for org.kde.KDBusService, exposing only CommandLine, whose integer reply arrives
 * as Task<int>.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Cyverix.LinuxClient.CredentialStorage
{
    [DBusInterface("org.kde.KDBusService")]
    internal interface IKDBusService : IDBusObject
    {
        Task<int> CommandLineAsync(string[] Arguments, string WorkingDir, IDictionary<string, object> PlatformData);
    }
}
