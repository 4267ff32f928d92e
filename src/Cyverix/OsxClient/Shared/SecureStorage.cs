/*
 * Implements ISecureStorage on a Keychain whose service name is "EvsaTix SDP". Each secret is one
 * keychain password whose account is either a fixed name or a prefix plus a key, such as
 * "CA-Cert-" plus a hostname. A comment and a description tag each item's kind. Storing a null or
 * empty value deletes the item instead, so the Remove methods just store an empty string. Fetches
 * return null when the item is missing, so callers can treat absent and removed items the same.
 */
using System;
using Security;
using System.Collections.Generic;
using System.Security;
using System.Linq;
using Shared.Debug;
using Foundation;
using Shared.Client.Tokens;
using Shared.Client.App.Interfaces;

namespace Cyverix.OsxClient.Shared
{
    public class SecureStorage : ISecureStorage
    {
        private readonly Keychain _keychain;
        /// <summary>
        /// This is used as the keychain service and label. SDPTag below is the default comment, and
        /// it differs in letter case.
        /// </summary>
        private const string KeychainName = "EvsaTix SDP";
        private const string SpaConfigKeyName = "_SpaConfig";

        public const string SDPTag = "Evsatix SDP";
        public const string SDPOnBoardingCookieTag = "OnBoardingCookie";
        public const string SDPCACertTag = "CACertificate";
        public const string SDPClientCertTag = "ClientCertificate";
        public const string SDPCredentialTag = "Credentials";

        public const string ProfileTag = "Profile";

        public SecureStorage() : base()
        {
            _keychain = new Keychain(SecureStorage.KeychainName);
        }

        string NullIfEmptyString(string data)
        {
            return data == string.Empty ? null : data;
        }

        /// <summary>
        /// A stored empty string also comes back as null, so callers never see an empty username or
        /// password.
        /// </summary>
        string Fetch(string name)
        {
            if (!_keychain.GetPassword(name, out var value))
            {
                return null;
            }
            return this.NullIfEmptyString(value);
        }

        public Credentials FetchCredentials()
        {
            var username = Fetch("username");
            var password = Fetch("password");
            // Either part may be null, since each is looked up separately.
            return new Credentials(username, password);
        }

        public SecureString FetchCertificatePin(byte[] entropy)
        {
            return null;
        }

        public void StoreCertificatePin(byte[] entropy, SecureString pin)
        {
        }

        public void RemoveCertificatePin()
        {
        }

        void Store(string name, string value, string comment, string description)
        {
            if (String.IsNullOrEmpty(value))
            {
                _keychain.DeletePassword(name, comment: SDPTag);
            }
            else
            {
                _keychain.SetPassword(name, value, comment: comment, description: description);
            }
        }

        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            throw new NotImplementedException();
        }

        public void StoreOnBoardingCookie(string key, string value)
        {
            Store(key, value, SDPOnBoardingCookieTag, SDPOnBoardingCookieTag);
        }

        public string FetchOnBoardingCookie(string key)
        {
            // The lookup uses the on-boarding cookie comment, matching how StoreOnBoardingCookie
            // tags these items.
            if (!_keychain.GetPassword(key, out var password, SDPOnBoardingCookieTag))
            {
                return null;
            }

            return password;
        }

        public void StoreCredentials(Credentials credentials)
        {
            // The two parts are stored separately under fixed account names, and a null or empty
            // part deletes only that part.
            Store("username", credentials.Username, SDPTag, SDPCredentialTag);
            Store("password", credentials.Password, SDPTag, SDPCredentialTag);
        }
        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            Store("CA-Cert-" + hostname, base64EncodedCaCertificate, SDPTag, SDPCACertTag);
        }

        public string FetchCaCertificate(string hostname)
        {
            if (!_keychain.GetPassword("CA-Cert-" + hostname, out var password, SDPTag))
            {
                return null;
            }

            return password;
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            Store("Next-CA-Cert-" + hostname, base64EncodedCaCertificate, SDPTag, SDPCACertTag);
        }

        public string FetchNextCaCertificate(string hostname)
        {
            if (!_keychain.GetPassword("Next-CA-Cert-" + hostname, out var password, SDPTag))
            {
                return null;
            }

            return password;
        }

        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            // promote next -> active
            var next = FetchNextCaCertificate(hostname);
            // With no next certificate the active one stays, since storing null deletes it.
            if (next != null)
            {
                StoreCaCertificate(hostname, next);
            }
            // Storing an empty string deletes the next certificate, so after migration only the
            // active one remains.
            StoreNextCaCertificate(hostname, String.Empty);
            // On-boarding cookie keys then move from the old prefix to the new one: prefix "a-" to
            // "b-" turns "a-host" into "b-host".
            _keychain.RenameKeys(previousOnBoardingPrefix, nextOnBoardingPrefix, SDPOnBoardingCookieTag);
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            Store("Client-Cert-" + distinguishedName, base64EncodedPkcs12, SDPTag, SDPClientCertTag);
        }

        public void RemoveCaCertificate(string hostname)
        {
            StoreCaCertificate(hostname, String.Empty);
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            StoreClientCertificate(distinguishedName, String.Empty);
        }

        public void RemoveCredentials()
        {
            Store("username", string.Empty, SDPTag, SDPCredentialTag);
            Store("password", string.Empty, SDPTag, SDPCredentialTag);
        }

        public string FetchClientCertificate(string distinguishedName)
        {
            if (!_keychain.GetPassword("Client-Cert-" + distinguishedName, out var password, SDPTag))
            {
                return null;
            }

            return password;
        }

        public bool VerifyCertificate(string base64EncodedCertificate)
        {
            // Decoding happens before the try block, so a string that is not valid Base64 throws
            // FormatException to the caller instead of returning false.
            var certBytes = Convert.FromBase64String(base64EncodedCertificate);
            try
            {
                var certificate = new SecCertificate(certBytes);
                var policy = SecPolicy.CreateBasicX509Policy();
                var trust = new SecTrust(certificate, policy);
                var result = trust.Evaluate();
                // Unspecified and Proceed are the two trust results that count as valid. Every
                // other result, and any exception while building or evaluating the trust, gives
                // false.
                if (result == SecTrustResult.Unspecified || result == SecTrustResult.Proceed)
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc.ToString());
            }
            return false;
        }

        public string GetSpaConfig()
        {
            // This reads through Fetch, so a missing or empty configuration both give null.
            return Fetch(SecureStorage.SpaConfigKeyName);
        }

        public void ClearSpaConfig()
        {
            _keychain.DeletePassword(SecureStorage.SpaConfigKeyName, SDPTag);
        }

        public void Wipe()
        {
            // Removes this service's items in batches of up to 100, whatever their comment.
            _keychain.Wipe();
        }

        public void ImportItems(string jsonString)
        {
            _keychain.ImportItems(jsonString);
        }

        public List<string> FetchProfileIds()
        {
            var prefix = ProfileTag;

            var keys = _keychain.FindKeys(prefix, SecureStorage.SDPTag);
            // Accounts come back lowercased, so an id stored as "ABC" sits under "profileabc" and
            // is returned here as "abc". The first seven characters, the length of "Profile", are
            // cut off.
            return keys.Select(r => r.Account.Substring(prefix.Length)).ToList();
        }

        public void StoreProfile(string id, string data)
        {
            Store(ProfileTag + id, data, SDPTag, ProfileTag);
        }

        public string LoadProfile(string id)
        {
            // The lookup lowercases the account, so ids that differ only in case load the same
            // profile.
            if (!_keychain.GetPassword(ProfileTag + id, out var profile, SDPTag))
                return null;

            return profile;
        }

        public void RemoveProfile(string id)
        {
            _keychain.DeletePassword(ProfileTag + id, SDPTag);
        }
    }
}
