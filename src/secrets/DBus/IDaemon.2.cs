/*
 * Tmds.DBus proxy for org.gnome.keyring.Daemon, returning the daemon's environment variables and
 * control directory.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace secrets.DBus;

[DBusInterface("org.gnome.keyring.Daemon")]
interface IDaemon : IDBusObject
{
    Task<IDictionary<string, string>> GetEnvironmentAsync();
    Task<string> GetControlDirectoryAsync();
}
