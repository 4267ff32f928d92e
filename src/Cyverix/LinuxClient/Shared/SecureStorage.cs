using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.CredentialStorage;

namespace Cyverix.LinuxClient.Shared;

/// <summary>
/// Secrets of the desktop client, kept in the keyring that the user settings select.
/// </summary>
public class SecureStorage : ISecureStorage
{
    private readonly SettingsManager _settings;
    private readonly ILinuxKeyring _keyring;
    private readonly PkcsManager _pkcs;

    private SecureStorage(SettingsManager settings, ILinuxKeyring keyring, PkcsManager pkcs)
    {
        _settings = settings;
        _keyring = keyring;
        _pkcs = pkcs;
    }

    /// <summary>
    /// Opens the selected keyring (Unspecified tries GNOME, then KWallet); when none opens, secrets
    /// are kept in memory for this run only.
    /// </summary>
    public static SecureStorage Create(SettingsManager settings, ApplicationSettings applicationSettings, string applicationName, PkcsManager pkcs)
    {
        var selected = settings.SelectedKeyring;
        ILinuxKeyring keyring = null;
        if (selected != Keyring.KWallet && LibSecretKeyring.TryOpen(applicationName, out keyring))
        {
            global::Shared.Debug.Log.Info("Using gnome-keyring.");
        }
        else if (selected != Keyring.Gnome && KWalletKeyring.TryOpen(applicationName, out keyring))
        {
            global::Shared.Debug.Log.Info("Using KWallet.");
        }
        else
        {
            global::Shared.Debug.Log.Warn($"No keyring ({selected}) could be opened; secrets are kept in memory only.");
            keyring = new MemoryKeyring();
        }
        return new SecureStorage(settings, keyring, pkcs);
    }

    public Credentials FetchCredentials()
    {
        var username = _settings.Username;
        return new Credentials(username, string.IsNullOrEmpty(username) ? null : _keyring.LoadPassword(username));
    }

    /// <summary>
    /// The smart cards' certificates; the Id is the thumbprint that PkcsManager.SignData takes.
    /// </summary>
    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        return _pkcs.FindAuthenticationCertificates().Select(wrapper => new SecureCertificate
        {
            Name = wrapper.Certificate.GetNameInfo(X509NameType.SimpleName, false),
            Id = wrapper.Certificate.Thumbprint
        }).ToList();
    }
}
