/*
 * Tests headless settings: FileConfigurator reads a sectioned config file, and
 * LinuxServiceSettingsManager turns its values into a controller URL, timeouts, credentials and a
 * certificate. The checks cover fallbacks for missing or invalid values, a password script, a
 * certificate taken from a file or from the user store, and the admin-controlled profile list,
 * which is kept in ApplicationSettings. Configurator writes the given text to a fresh temp file
 * and calls Reload; the tests check the global Log.Level right after it, so a reload also applies
 * LogLevel. SelfSigned makes RSA certificates for the certificate tests.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.Shared;
using Cyverix.LinuxClient.Shared.Service;
using Mono.Unix.Native;
using Xunit;

namespace LinuxClient.Tests;

public class ServiceSettingsTests
{
    private static FileConfigurator Configurator(string contents)
    {
        var path = Path.Combine(TestHost.TempDir(), "evsatix.conf");
        File.WriteAllText(path, contents);
        var configurator = new FileConfigurator(path);
        // Reload reads the file before any value is asked for; this is also the point where
        // LogLevel takes effect.
        configurator.Reload();
        return configurator;
    }

    internal static X509Certificate2 SelfSigned(string subject)
    {
        using var key = RSA.Create(2048);
        // Valid from one day before to one day after now, so the certificate is within its
        // validity period whenever the test uses it; the CN is the name read back as the
        // certificate name.
        return new CertificateRequest($"CN={subject}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    [Fact]
    public void HeadlessSettingsComeFromTheConfigFile()
    {
        var configurator = Configurator("[Settings]\nLogLevel = Debug\nRunScriptTimeout = 3000\n" +
            "[Credentials]\nControllerUrl = https://c.example\nUsername = alice\nPassword = secret\n");
        Assert.Equal(global::Shared.Debug.LogLevel.Debug, global::Shared.Debug.Log.Level);
        var manager = new LinuxServiceSettingsManager(configurator, new ApplicationSettings());
        Assert.Equal(new Uri("https://c.example"), manager.ControllerUrl);
        // The config value 3000 replaces the default of 12000 shown in the next test.
        Assert.Equal(3000, manager.TimeoutSettings.RunScriptTimeout);
        var credentials = manager.GetCredentials();
        Assert.Equal(("alice", "secret"), (credentials.Username, credentials.Password));
        // The secure storage reads its credentials from the same config file.
        var stored = new ServiceSecureStorage(new ApplicationSettings(), configurator).FetchCredentials();
        Assert.Equal(("alice", "secret"), (stored.Username, stored.Password));
    }

    [Fact]
    public void FileConfiguratorDefaults()
    {
        // "nonsense" falls back to Info, "abc" to the caller's default of 7, and a controller URL
        // without a scheme gives a null URL.
        var configurator = Configurator("[Settings]\nLogLevel = nonsense\nRunScriptTimeout = abc\n[Credentials]\nControllerUrl = c.example\n");
        Assert.Equal(global::Shared.Debug.LogLevel.Info, global::Shared.Debug.Log.Level);
        Assert.Equal(7, configurator.ReadInt("Settings", "RunScriptTimeout", 7));
        Assert.Equal(7, configurator.ReadInt("Settings", "Missing", 7));
        Assert.Null(configurator.Read("Settings", "Missing"));
        var manager = new LinuxServiceSettingsManager(configurator, new ApplicationSettings());
        Assert.Null(manager.ControllerUrl);
        // Without a config value, the default timeouts apply, here 12000 ms.
        Assert.Equal(12000, manager.TimeoutSettings.RunScriptTimeout);
        Assert.Null(manager.GetCredentials());
        Assert.Null(manager.GetAuthenticationCert());
        // A missing file throws at construction, and as the exact Exception type.
        Assert.Throws<Exception>(() => new FileConfigurator("/no/such/file"));
    }

    [Fact]
    public void PasswordScriptGivesThePassword()
    {
        var dir = TestHost.TempDir();
        var script = Path.Combine(dir, "password.sh");
        File.WriteAllText(script, "#!/bin/sh\necho from-script\n");
        // 0700, so the script can be run.
        Syscall.chmod(script, FilePermissions.S_IRWXU);
        var manager = new LinuxServiceSettingsManager(Configurator(
            $"[Credentials]\nUsername = alice\nPassword = ignored\nPasswordScriptPath = {script}\n"), new ApplicationSettings());
        // The script's output replaces the Password value, and the trailing newline from echo is
        // not part of the result.
        Assert.Equal("from-script", manager.GetCredentials().Password);

        var missing = new LinuxServiceSettingsManager(Configurator(
            $"[Credentials]\nUsername = alice\nPassword = ignored\nPasswordScriptPath = {script}.missing\n"), new ApplicationSettings());
        // When the script is missing, the result is null, not the "ignored" Password value.
        Assert.Null(missing.GetCredentials());
        var blank = new LinuxServiceSettingsManager(Configurator("[Credentials]\nUsername = \nPassword = secret\n"), new ApplicationSettings());
        // A blank user name gives no credentials, even though a password is set.
        Assert.Null(blank.GetCredentials());
    }

    [Fact]
    public void AuthenticationCertificateFromFileOrStore()
    {
        var dir = TestHost.TempDir();
        using var fileCertificate = SelfSigned("file-cert");
        var path = Path.Combine(dir, "cert.p12");
        File.WriteAllBytes(path, fileCertificate.Export(X509ContentType.Pkcs12, "pw"));
        var manager = new LinuxServiceSettingsManager(Configurator(
            $"[Credentials]\nAuthenticationCertificatePath = {path}\nAuthenticationCertificatePassword = pw\n"), new ApplicationSettings());
        var certificate = manager.GetAuthenticationCert();
        // The certificate's Name is its CN and its Id is its thumbprint.
        Assert.Equal(("file-cert", fileCertificate.Thumbprint), (certificate.Name, certificate.Id));
        Assert.Equal("file-cert", manager.PreferredAuthenticationCertificateName);

        var wrongPassword = new LinuxServiceSettingsManager(Configurator(
            $"[Credentials]\nAuthenticationCertificatePath = {path}\nAuthenticationCertificatePassword = wrong\n"), new ApplicationSettings());
        // A wrong file password gives null, not an exception.
        Assert.Null(wrongPassword.GetAuthenticationCert());

        // The GUID suffix makes the subject match only this certificate, even if earlier runs left
        // others in the store.
        using var storeCertificate = SelfSigned("store-cert-" + Guid.NewGuid().ToString("N"));
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
            store.Add(storeCertificate);
        }
        var fromStore = new LinuxServiceSettingsManager(Configurator(
            $"[Credentials]\nAuthenticationCertificateSubjectName = {storeCertificate.GetNameInfo(X509NameType.SimpleName, false)}\n" +
            $"AuthenticationCertificatePath = {path}\nAuthenticationCertificatePassword = pw\n"), new ApplicationSettings()).GetAuthenticationCert();
        // When a subject name is set, the certificate comes from the CurrentUser My store, not
        // from the file that is also configured.
        Assert.Equal(storeCertificate.Thumbprint, fromStore.Id);
    }

    [Fact]
    public void AdminControlledProfilesLiveInApplicationSettings()
    {
        var applicationSettings = new ApplicationSettings();
        var manager = new LinuxServiceSettingsManager(Configurator("[Settings]\n"), applicationSettings);
        manager.ProfilesControlledByAdminCollectives = new List<string> { "a", "b" };
        // The list is stored joined with ';' and read back split into its items.
        Assert.Equal("a;b", applicationSettings.GetValue("profilesControlledByAdminCollectivesPref"));
        Assert.Equal(new[] { "a", "b" }, manager.ProfilesControlledByAdminCollectives);
        manager.ProfilesControlledByAdminCollectives = null;
        // Setting null removes the key instead of storing an empty value.
        Assert.Null(applicationSettings.GetValue("profilesControlledByAdminCollectivesPref"));
    }
}
