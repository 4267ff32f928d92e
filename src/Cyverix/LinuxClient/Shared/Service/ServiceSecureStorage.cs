using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Cyverix.LinuxClient.Config;

namespace Cyverix.LinuxClient.Shared.Service
{
    /// <summary>
    /// The headless service keeps its credentials in the config file's Credentials section.
    /// </summary>
    public class ServiceSecureStorage : ISecureStorage
    {
        private readonly FileConfigurator _fileConfigurator;

        public ServiceSecureStorage(ApplicationSettings applicationSettings, FileConfigurator fileConfigurator)
        {
            _fileConfigurator = fileConfigurator;
        }

        public Credentials FetchCredentials()
        {
            return new Credentials(
                _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.UsernameIdentifier),
                _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.PasswordIdentifier));
        }

        /// <summary>
        /// In service mode the certificate is the configurator's, so the storage has none.
        /// </summary>
        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            return new List<SecureCertificate>();
        }
    }
}
