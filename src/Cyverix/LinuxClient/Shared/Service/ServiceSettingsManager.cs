/*
 * Serves client settings to the headless service from a FileConfigurator. The controller URL,
 * credentials, authentication certificate and run-script timeout are read from the file on each
 * access, so ReloadConfiguration takes effect without rebuilding this object. Every other setting
 * is fixed, such as AutoStart true and DisplayName HeadlessUser. The property setters and the
 * store, remove and wipe methods change nothing, which leaves the file as the only source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Utility;
using Cyverix.LinuxClient.Resources;
using Log = Shared.Debug.Log;

namespace Cyverix.LinuxClient.Shared.Service
{
    internal class ServiceSettingsManager : IConfiguratorManager, ISettingsManager
    {
        private readonly FileConfigurator _fileConfigurator;

        public bool IsService => true;

        public global::Shared.Client.TimeoutSettings TimeoutSettings
        {
            get
            {
                // Only the run-script timeout comes from the file, and it falls back to the
                // library default when it is missing or not an integer. The other five values are
                // fixed, and a new object is built on every read.
                int runScriptTimeout = _fileConfigurator.ReadInt(FileConfigurator.SettingsSectionIdentifier,
                    FileConfigurator.RunScriptTimeOutIdentifier,
                    global::Shared.Client.TimeoutSettings.DefaultTimeouts.RunScriptTimeout);
                return new global::Shared.Client.TimeoutSettings(25, 10, 100, runScriptTimeout, 5000, 300000);
            }
        }

        public Uri ControllerUrl
        {
            get
            {
                string controllerUrl = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                    FileConfigurator.ControllerUrlIdentifier);
                if (string.IsNullOrEmpty(controllerUrl))
                {
                    return null;
                }

                // Only absolute URIs are accepted, so a relative value such as a bare path returns
                // null rather than an unusable Uri.
                if (Uri.TryCreate(controllerUrl, UriKind.Absolute, out var result))
                {
                    return result;
                }

                return null;
            }

            set { }
        }

        private string FetchCertificateSubjectName(string path, string password)
        {
            X509Certificate2 x509Certificate = CertificateManager.ReadCert(path, password);
            // Returns null when ReadCert yields no certificate, and otherwise the simple name of
            // the subject, not the issuer.
            return x509Certificate?.GetNameInfo(X509NameType.SimpleName, false);
        }

        public string PreferredAuthenticationCertificateName
        {
            get
            {
                string path = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                    FileConfigurator.AuthenticationCertificatePathIdentifier);
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }

                string password = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                    FileConfigurator.AuthenticationCertificatePasswordIdentifier);
                // The certificate is opened again on every read of this property.
                return FetchCertificateSubjectName(path, password);
            }
            set { }
        }

        public bool AutoStart
        {
            get => true;
            set { }
        }

        public bool AutoSaml
        {
            get => false;
            set { }
        }

        public bool HasUserApproval
        {
            get => true;
            set { }
        }

        public string DisplayName
        {
            get => "HeadlessUser";
            set { }
        }

        public string Profile
        {
            get => "";
            set { }
        }

        /// <summary>
        /// For example, with XDG_CACHE_HOME set to /tmp/c this is
        /// /tmp/c/evsatixsdp-service/scripts/. When the variable is unset, the .cache folder under
        /// Constants.HomeDir is used, and the trailing separator is appended either way.
        /// </summary>
        public string ScriptsPath =>
            Path.Combine(Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ??
                         Path.Combine(Constants.HomeDir, ".cache"), "evsatixsdp-service", "scripts") +
            Path.DirectorySeparatorChar;

        public bool HasPendingVersionUpdate { get; set; }

        public virtual IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            // Returns a fresh empty list on each read. The property is virtual, so a subclass can
            // override it.
            get => new List<string>();
            set { }
        }


        public ServiceSettingsManager(FileConfigurator fileConfigurator)
        {
            _fileConfigurator = fileConfigurator;
        }


        public Credentials GetCredentials()
        {
            string username = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.UsernameIdentifier);
            string path = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.PasswordScriptPathIdentifier);

            string password = null;
            // A configured password script takes precedence over a plain Password entry, and the
            // script's output becomes the password.
            if (string.IsNullOrWhiteSpace(path))
            {
                password = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                    FileConfigurator.PasswordIdentifier);
            }
            else
            {
                // A script path that does not exist yields null instead of falling back to the
                // Password entry.
                if (!File.Exists(path))
                {
                    Log.Warn("Script file '" + path + "' doesn't exist.");
                    return null;
                }

                password = ProcessExecution.RunProcessAndGetOutput(path, "", null, 5000, true);
            }

            // A blank username or password, including empty script output, means no credentials at
            // all.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return null;
            }

            return new Credentials(username, password);
        }

        public virtual SecureCertificate GetAuthenticationCert()
        {
            string path = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.AuthenticationCertificatePathIdentifier);
            string password = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.AuthenticationCertificatePasswordIdentifier);
            // The path is checked only after both reads, and an empty path returns null whatever
            // the password is.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            X509Certificate2 x509Certificate = CertificateManager.ReadCert(path, password);
            if (x509Certificate == null)
            {
                return null;
            }

            string nameInfo = x509Certificate.GetNameInfo(X509NameType.SimpleName, false);
            // Id is the certificate hash as a hex string, so the same certificate file yields the
            // same Id on every call.
            return new SecureCertificate
            {
                Name = nameInfo,
                Id = x509Certificate.GetCertHashString()
            };
        }

        public void ReloadConfiguration()
        {
            // Re-parses the file and resets the log level, so later reads see the new values.
            _fileConfigurator.Reload();
        }

        public void RemoveProfiles()
        {
        }

        public void RemoveControllerUrl()
        {
        }

        public void RemoveCredentials()
        {
        }

        public void RemoveCaCert(string hostname)
        {
        }

        public void RemoveAuthenticationCertificateName()
        {
        }

        public void StoreCredentials(Credentials credentials)
        {
        }

        public string StoreAuthenticationCert(string authenticationCertificatePath,
            string authenticationCertificatePassword)
        {
            return null;
        }

        public void Wipe()
        {
        }
    }
}
