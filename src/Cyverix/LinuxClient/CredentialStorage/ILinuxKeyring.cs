/*
 * Declares the keyring operations the Linux client uses to keep passwords, certificates, profiles,
 * profile configurations and OIDC refresh tokens, each stored and looked up by a string key.
 */
using System.Collections.Generic;

namespace Cyverix.LinuxClient.CredentialStorage;

public interface ILinuxKeyring
{
    string LoadPassword(string id);
    void StorePassword(string id, string password);
    void RemovePassword(string id);

    void StoreCertificate(string distinguishedName, string type, string base64EncodedCaCertificate);
    string FetchCertificate(string id, string type);
    void RemoveCertificate(string id, string type);
    
    List<string> FindProfiles();
    string LoadProfile(string id);
    void StoreProfile(string id, string data);
    void RemoveProfile(string id);

    IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations();
    
    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
    
    string LoadOidcRefreshToken(string id);
    void StoreOidcRefreshToken(string id, string data);
    void RemoveOidcRefreshToken(string id);

    /// <summary>
    /// Builds a certificate key by putting the type before the hostname with a colon, so type
    /// "root" and hostname "vpn" give "root:vpn".
    /// </summary>
    protected static string CertKey(string hostname, string type) => type + ":" + hostname;
}
