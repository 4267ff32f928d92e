/*
 * Works out the Linux service's authentication certificate from configuration and stores the list
 * of profiles controlled by admin collectives in application settings. The certificate comes
 * either from the current user's personal store, found by subject name, or from a certificate file
 * and its password. Either way it is reduced to a simple name and a hash string. The profile list
 * is kept as one semicolon-joined string. The same file configurator goes to the base class and is
 * also kept here for the certificate settings.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Settings;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Unix.Headless;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Cyverix.LinuxClient.Config;


namespace Cyverix.LinuxClient.Shared.Service
{
    internal class LinuxServiceSettingsManager : ServiceSettingsManager
    {
        ApplicationSettings _AppSettings;
        private const string ProfilesControlledByAdminCollectivesKey = "profilesControlledByAdminCollectivesPref";
        private readonly FileConfigurator _fileConfigurator;

        public LinuxServiceSettingsManager(FileConfigurator fileConfigurator, ApplicationSettings applicationSettings) : base(fileConfigurator)
        {
            _AppSettings = applicationSettings;
            _fileConfigurator = fileConfigurator;
        }

        /// <summary>
        /// The lookup runs synchronously, and its result is wrapped in an already completed task.
        /// </summary>
        public override Task<SecureCertificate?> GetAuthenticationCertAsync()
        {
            return Task.FromResult(GetAuthenticationCertCore());
        }

        /// <summary>
        /// The certificate store is tried first. A blank or unmatched subject falls back to the file,
        /// and null means neither source gave a certificate.
        /// </summary>
        private SecureCertificate? GetAuthenticationCertCore()
        {
            var subject = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, "AuthenticationCertificateSubjectName");
            if (!string.IsNullOrWhiteSpace(subject))
            {
                // On Linux the machine store holds only Root and CA, so My is the service user's.
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Passing false for validOnly means expired or untrusted certificates still match.
                var certs = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false);
                if (certs.Count > 0)
                {
                    // When several certificates match, the first one in the collection is used. Id
                    // is the certificate's hash as a hex string.
                    var name = certs[0].GetNameInfo(X509NameType.SimpleName, false);
                    return new SecureCertificate() { Name = name, Id = certs[0].GetCertHashString() };
                }
            }

            var certPath = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.AuthenticationCertificatePathIdentifier);
            var certPassword = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.AuthenticationCertificatePasswordIdentifier);
            // Without a path the file fallback is skipped, even if a password is configured.
            if (string.IsNullOrEmpty(certPath))
                return null;

            var cert = CertificateManager.ReadCert(certPath, certPassword);
            if (cert == null)
                return null;

            var fileCertName = cert.GetNameInfo(X509NameType.SimpleName, false);
            return new SecureCertificate() { Name = fileCertName, Id = cert.GetCertHashString() };
        }
        public override IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get
            {
                var value = _AppSettings.GetValue(ProfilesControlledByAdminCollectivesKey);
                // For example, a stored "a;;b;" gives ["a","b"]. A missing value gives an empty
                // list.
                return value?.Split(';').Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new List<string>();
            }
            set
            {
                // A null or empty list removes the key rather than storing an empty string, so the
                // getter returns an empty list in both cases.
                if (value != null && value.Any())
                {
                    _AppSettings.SetValue(ProfilesControlledByAdminCollectivesKey, string.Join(";", value));
                }
                else
                {
                    _AppSettings.RemoveValue(ProfilesControlledByAdminCollectivesKey);
                }
            }
        }
    }
}
