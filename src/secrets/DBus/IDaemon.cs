/*
 * Proxy for the GNOME keyring daemon that reports its exported environment variables and its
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
