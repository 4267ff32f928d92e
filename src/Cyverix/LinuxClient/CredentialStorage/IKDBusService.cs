/*
 * Proxy for KDE's KDBusService that passes command-line arguments and a working directory to a
 * running instance and gets back its exit code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Cyverix.LinuxClient.CredentialStorage;

[DBusInterface("org.kde.KDBusService")]
interface IKDBusService : IDBusObject
{
    Task<int> CommandLineAsync(string[] Arguments, string WorkingDir, IDictionary<string, object> PlatformData);
}
