/*
 * Implements ILinuxKeyring entirely in process memory, with one dictionary each for certificates,
 * passwords, profiles, profile configurations and refresh tokens, so nothing survives the process.
 * Load and Fetch return null for an unknown id, and Remove on an unknown id does nothing. Store
 * overwrites any existing value for the same key. Profile configurations are the only data handed
 * out destructively, through GetAndDeleteProfileConfigurations.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverix.LinuxClient.CredentialStorage;
using Cyverix.LinuxClient.Utility;

namespace Cyverix.LinuxClient.CredentialStorage;

public class MemoryKeyring : ILinuxKeyring
{
    /// <summary>
    /// Keyed by the string ILinuxKeyring.CertKey builds from id and type; Fetch, Store and Remove
    /// all build it the same way, so they address the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _certificates = new();
    private readonly Dictionary<string, string> _passwords = new();
    private readonly Dictionary<string, string> _profiles = new();
    private readonly Dictionary<string, string> _profileConfigurations = new();
    private readonly Dictionary<string, string> _refreshTokens = new();


    public string FetchCertificate(string id, string type)
    {
        if (_certificates.TryGetValue(ILinuxKeyring.CertKey(id, type), out var cert))
            return cert;
        return null;
    }

    public List<string> FindProfiles()
    {
        // Returns the profile ids, not their data, as a new list that later changes do not affect.
        return _profiles.Keys.ToList();
    }

    public string LoadPassword(string id)
    {
        if (_passwords.TryGetValue(id, out var password))
            return password;
        return null;
    }

    public string LoadProfile(string id)
    {
        if (_profiles.TryGetValue(id, out var profile))
            return profile;
        return null;
    }

    public IEnumerable<(string key, string data)> GetAndDeleteProfileConfigurations()
    {
        // Copied before clearing, so each configuration is returned only once.
        var configurations = _profileConfigurations.Select(x => (x.Key, x.Value)).ToList();
        _profileConfigurations.Clear();
        return configurations;
    }

    public void RemoveCertificate(string id, string type)
    {
        _certificates.Remove(ILinuxKeyring.CertKey(id, type));
    }

    public void RemovePassword(string id)
    {
        _passwords.Remove(id);
    }

    public void RemoveProfile(string id)
    {
        _profiles.Remove(id);
    }

    public void StoreCertificate(string distinguishedName, string type, string base64EncodedCaCertificate)
    {
        var key = ILinuxKeyring.CertKey(distinguishedName, type);
        // Removing first is needed because Dictionary.Add throws on a duplicate key; together the
        // two steps replace the value.
        if (_certificates.ContainsKey(key))
            _certificates.Remove(key);
        _certificates.Add(key, base64EncodedCaCertificate);
    }

    public void StorePassword(string id, string password)
    {
        if (_passwords.ContainsKey(id))
            _passwords.Remove(id);
        _passwords.Add(id, password);
    }

    public void StoreProfile(string id, string data)
    {
        if (_profiles.ContainsKey(id))
            _profiles.Remove(id);
        _profiles.Add(id, data);
    }

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
    {
        // The indexer overwrites a duplicate directly, the same effect the other Store methods get
        // with Remove and Add.
        _profileConfigurations[configuringCollectiveIdentifier] = data;
    }

    public void StoreOidcRefreshToken(string id, string token)
    {
        if (_refreshTokens.ContainsKey(id))
            _refreshTokens.Remove(id);
        _refreshTokens.Add(id, token);
    }

    public string LoadOidcRefreshToken(string id)
    {
        return _refreshTokens.TryGetValue(id, out var token) ? token : null;
    }

    public void RemoveOidcRefreshToken(string id)
    {
        _refreshTokens.Remove(id);
    }
}
