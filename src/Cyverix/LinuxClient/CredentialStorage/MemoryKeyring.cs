/*
 * Keeps the same kinds of secret as the D-Bus keyring in plain dictionaries inside the object, so
 * nothing outlives the instance and no prompts occur. Certificates are keyed by
 * ILinuxKeyring.CertKey of id and type, while the other kinds are keyed by id alone. Each store
 * method overwrites any earlier value for its key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyverix.LinuxClient.CredentialStorage
{
    public class MemoryKeyring : ILinuxKeyring
    {
        /// <summary>
        /// Key is ILinuxKeyring.CertKey(id, type), so the same id with another type is a separate
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> _certificates = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _profiles = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _profileConfigurations = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();

        public string FetchCertificate(string id, string type)
        {
            if (_certificates.TryGetValue(ILinuxKeyring.CertKey(id, type), out var certData))
            {
                return certData;
            }
            return null;
        }

        /// <summary>
        /// Returns a copy of the keys, so later changes to the stored profiles do not alter the
        /// list.
        /// </summary>
        public List<string> FindProfiles()
        {
            return _profiles.Keys.ToList();
        }

        /// <summary>
        /// Returns null when the id is unknown; a null id makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public string LoadPassword(string id)
        {
            if (_passwords.TryGetValue(id, out var password))
            {
                return password;
            }
            return null;
        }

        public string LoadProfile(string id)
        {
            if (_profiles.TryGetValue(id, out var profileJson))
            {
                return profileJson;
            }
            return null;
        }

        public IEnumerable<(string configuringCollectiveIdentifier, string data)> GetAndDeleteProfileConfigurations()
        {
            // Copied before clearing, so each configuration is returned only once.
            var configurations = _profileConfigurations.Select(x => (x.Key, x.Value)).ToList();
            _profileConfigurations.Clear();
            return configurations;
        }

        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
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
            var certKey = ILinuxKeyring.CertKey(distinguishedName, type);
            // Removing before Add avoids the ArgumentException that Dictionary.Add throws on a
            // duplicate key, giving overwrite semantics.
            if (_certificates.ContainsKey(certKey))
            {
                _certificates.Remove(certKey);
            }

            _certificates.Add(certKey, base64EncodedCaCertificate);
        }

        public void StorePassword(string id, string password)
        {
            if (_passwords.ContainsKey(id))
            {
                _passwords.Remove(id);
            }

            _passwords.Add(id, password);
        }

        public void StoreProfile(string id, string data)
        {
            if (_profiles.ContainsKey(id))
            {
                _profiles.Remove(id);
            }

            _profiles.Add(id, data);
        }

        public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
        {
            // The indexer replaces any existing entry, the same effect the other store methods get
            // by removing first.
            _profileConfigurations[configuringCollectiveIdentifier] = data;
        }

        public void StoreOidcRefreshToken(string id, string token)
        {
            if (_refreshTokens.ContainsKey(id))
            {
                _refreshTokens.Remove(id);
            }

            _refreshTokens.Add(id, token);
        }

        public string LoadOidcRefreshToken(string id)
        {
            // Checked first because Dictionary.TryGetValue throws ArgumentNullException on a null
            // key.
            if (id == null)
            {
                global::Shared.Debug.Log.Info("Cannot load OIDC refresh token with null ID.");
                return null;
            }

            if (_refreshTokens.TryGetValue(id, out var token))
            {
                return token;
            }
            return null;
        }

        public void RemoveOidcRefreshToken(string id)
        {
            _refreshTokens.Remove(id);
        }
    }
}
