using Shared.Client.App;
using Shared.Client.DeviceClaims;

namespace Cyverix.LinuxClient.Shared;

/// <summary>
/// Tells the client core what kind of client this is.
/// </summary>
public class SystemInfo(ClientType clientType) : ISystemInformationProvider
{
    public ClientType ClientType { get; } = clientType;
}
