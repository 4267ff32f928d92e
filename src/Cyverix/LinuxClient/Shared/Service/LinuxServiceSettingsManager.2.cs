using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Cyverix.LinuxClient.Config;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Unix.Headless;

namespace Cyverix.LinuxClient.Shared.Service;

/// <summary>
/// This is a partial implementation of the <see cref="ISettingsManager"/> / <see cref="IConfiguratorManager"/>
/// interfaces, supplying overrides for settings on Linux.
/// </summary>
internal class LinuxServiceSettingsManager : ServiceSettingsManager, ISettingsManager, IConfiguratorManager
{
    private const string ProfilesControlledByAdminCollectivesKey = "profilesControlledByAdminCollectivesPref";

    private readonly ApplicationSettings _applicationSettings;

    private readonly FileConfigurator _fileConfigurator;

    public LinuxServiceSettingsManager(FileConfigurator fileConfigurator, ApplicationSettings applicationSettings) :
        base(fileConfigurator)
    {
        this._applicationSettings = applicationSettings;
        this._fileConfigurator = fileConfigurator;
    }

    public override SecureCertificate GetAuthenticationCert()
    {
        var certificateSubjectName =
            _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, "AuthenticationCertificateSubjectName");
        // A subject name that is set but matches nothing in the machine store falls through to the
        // file lookup below rather than returning null.
        if (!string.IsNullOrWhiteSpace(certificateSubjectName))
        {
            // Check to see if the cert is stored in the OS cert store using SubjectName; on Linux the
            // My store is the service user's, LocalMachine holds only Root and CA
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection matchingCertificates =
                store.Certificates.Find(X509FindType.FindBySubjectName, certificateSubjectName, false);
            // Find may match several certificates, since FindBySubjectName matches a substring;
            // only the first match is used.
            if (matchingCertificates.Count > 0)
            {
                string distinguishedName = matchingCertificates[0].GetNameInfo(
                    X509NameType.SimpleName, forIssuer:false);
                return new SecureCertificate()
                {
                    Name = distinguishedName,
                    Id = matchingCertificates[0].GetCertHashString()
                };
            }
        }

        // Check to see if the cert is stored on the filesystem
        var certificatePath =
            _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.AuthenticationCertificatePathIdentifier);
        var certificatePassword =
            _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.AuthenticationCertificatePasswordIdentifier);
        // Without a path there is nothing to read, so no certificate is reported; a null or empty
        // password alone does not stop the read.
        if (string.IsNullOrEmpty(certificatePath))
        {
            return null;
        }

        var cert = CertificateManager.ReadCert(certificatePath, certificatePassword);
        // Null here means the file could not be read into a certificate, which is reported the
        // same as having no certificate at all.
        if (cert == null)
        {
            return null;
        }
        var certificateName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer:false);
        
        return new SecureCertificate()
        {
            Name = certificateName,
            Id = cert.GetCertHashString()
        };
    }

    public override IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        // The stored value is a semicolon-joined list; empty segments are dropped, so "a;;b;"
        // yields ["a", "b"], and a missing key yields an empty list.
        get => _applicationSettings.GetValue(ProfilesControlledByAdminCollectivesKey)?.Split(";").Where(x => !string.IsNullOrEmpty(x)).ToList()
                       ?? [];
        set
        {
            // If value is null or empty (they may be empty yet not null for some reason) then remove the key
            if (value is not null && value.Any())
            {
                // Identifiers must not contain ";" or they would split into several entries when
                // read back.
                _applicationSettings.SetValue(ProfilesControlledByAdminCollectivesKey, string.Join(";", value));
            }
            else
            {
                _applicationSettings.RemoveValue(ProfilesControlledByAdminCollectivesKey);
            }
        }
    }
}
