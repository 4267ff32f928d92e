using System.Runtime.CompilerServices;

// Tmds.DBus builds its proxies in a dynamic assembly, which must see the internal D-Bus interfaces.
[assembly: InternalsVisibleTo(Tmds.DBus.Connection.DynamicAssemblyName)]
