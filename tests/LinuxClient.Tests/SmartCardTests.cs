/*
 * Tests signing with a PKCS#11 token and with certificates held in software. MakeToken builds a
 * SoftHSM token once, on first use of TokenCertificate, running softhsm2-util and pkcs11-tool to
 * import a fresh RSA key and its self-signed certificate under the same id. It returns the
 * certificate, so tests can compare thumbprints and verify signatures with its public key.
 * PkcsManager is checked for finding that certificate, signing with the right PIN, and handling a
 * wrong PIN, an unknown thumbprint and a missing module; the other tests cover
 * LinuxCertificateManager signing and CertificateManager.ReadCert.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cyverix.LinuxClient.Shared;
using Shared.Cryptography;
using Xunit;

namespace LinuxClient.Tests;

/// <summary>
/// A SoftHSM token in a temporary folder holding an RSA key and its certificate under one CKA_ID.
/// </summary>
public class SmartCardTests
{
    /// <summary>
    /// The SoftHSM module used both by pkcs11-tool and by PkcsManager; it has to exist at this path
    /// on the test machine.
    /// </summary>
    internal const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    /// <summary>
    /// Lazy, so the token is made once per run, by whichever test reads it first.
    /// </summary>
    internal static readonly Lazy<X509Certificate2> TokenCertificate = new(MakeToken);

    /// <summary>
    /// libc setenv; an overwrite of 1 replaces any value already set.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    private static void Run(string file, string arguments)
    {
        // Output is collected only to go into the failure message when the tool exits with a
        // non-zero code.
        var startInfo = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(startInfo);
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{file} {arguments}: {output}");
    }

    private static X509Certificate2 MakeToken()
    {
        var dir = TestHost.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "tokens"));
        // Token store in the temporary folder with the file backend, so the token doesn't live in
        // any system token directory.
        File.WriteAllText(Path.Combine(dir, "softhsm2.conf"), $"directories.tokendir = {dir}/tokens\nobjectstore.backend = file\n");
        // SoftHSM reads its configuration from the native environment, which the module inherits.
        setenv("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"), 1);
        // Also set in the managed environment, which the softhsm2-util and pkcs11-tool processes
        // started below inherit.
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
        // --free takes the first free slot; 1234 is the user PIN that the tests later sign with.
        Run("softhsm2-util", "--init-token --free --label evsatix --so-pin 000000 --pin 1234");

        using var key = RSA.Create(2048);
        // Valid from one day before now to one day after, so the certificate is current whenever
        // the test runs.
        var certificate = new CertificateRequest("CN=token-user", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The key is written as PKCS#8 PEM for softhsm2-util and the certificate as DER for
        // pkcs11-tool; both get id 01 so the token pairs them.
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        File.WriteAllBytes(Path.Combine(dir, "cert.der"), certificate.RawData);
        Run("softhsm2-util", $"--import {dir}/key.pem --token evsatix --label key --id 01 --pin 1234");
        Run("pkcs11-tool", $"--module {Module} --token-label evsatix --login --pin 1234 --write-object {dir}/cert.der --type cert --id 01 --label cert");
        // Returns a copy loaded from the raw bytes, which has no private key.
        return X509CertificateLoader.LoadCertificate(certificate.RawData);
    }

    private static SecureString Pin(string pin)
    {
        // Builds the SecureString one character at a time, since SignData takes the PIN in that
        // form.
        var secure = new SecureString();
        pin.ToList().ForEach(secure.AppendChar);
        return secure;
    }

    [Fact]
    public void TokenCertificateSignsWithItsKey()
    {
        var expected = TokenCertificate.Value;
        // PKCS_LIB points at the module only while PkcsLibrary is read, so the manager gets the
        // module through the same selection SettingsManager uses.
        Environment.SetEnvironmentVariable("PKCS_LIB", Module);
        var manager = new PkcsManager(SettingsManager.PkcsLibrary);
        Environment.SetEnvironmentVariable("PKCS_LIB", null);

        // Exactly one certificate is found, and it requires a PIN.
        var found = Assert.Single(manager.FindAuthenticationCertificates());
        Assert.Equal(expected.Thumbprint, found.Certificate.Thumbprint);
        Assert.True(found.PinRequired);

        var data = "to be signed"u8.ToArray();
        var signature = manager.SignData(data, expected.Thumbprint, Pin("1234"));
        // Verified with the certificate's public key, using SHA-256 and PKCS#1 v1.5 padding.
        Assert.True(expected.GetRSAPublicKey().VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void SigningErrors()
    {
        var certificate = TokenCertificate.Value;
        var manager = new PkcsManager(Module);
        // A wrong PIN throws with the display message as its text, while an unknown thumbprint
        // returns null instead of throwing.
        var wrongPin = Assert.Throws<CryptographicException>(() => manager.SignData([1], certificate.Thumbprint, Pin("9999")));
        Assert.Equal(global::Shared.Client.Resources.DisplayMessages.CertificatePinNotValid, wrongPin.Message);
        Assert.Null(manager.SignData([1], "00", Pin("1234")));

        var missing = new PkcsManager("/no/such/module.so");
        // The capture is installed before the module load is tried, so the failure line is
        // recorded.
        var log = new LogCapture();
        Assert.ThrowsAny<Exception>(() => missing.FindAuthenticationCertificates());
        Assert.Contains(log.Lines, line => line.Contains("Failed to load pkcs11 library at: /no/such/module.so"));
    }

    [Fact]
    public void CertificateManagerSignsWithTheCertificatesOwnKey()
    {
        using var withKey = ServiceSettingsTests.SelfSigned("signer");
        var data = "to be signed"u8.ToArray();
        // Signs with SHA-512 using the certificate's own software key, so no PIN is reported as
        // required.
        var signature = LinuxCertificateManager.SignDataSHA512RSA(withKey, data, out var requiresPin);
        Assert.False(requiresPin);
        Assert.True(withKey.GetRSAPublicKey().VerifyData(data, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
        // The same certificate loaded from its raw bytes has no private key, so signing returns
        // null.
        using var withoutKey = X509CertificateLoader.LoadCertificate(withKey.RawData);
        Assert.Null(LinuxCertificateManager.SignDataSHA512RSA(withoutKey, data, out _));
    }

    [Fact]
    public void ReadCertReadsPkcs12AndPem()
    {
        var dir = TestHost.TempDir();
        using var certificate = ServiceSettingsTests.SelfSigned("reader");
        // Exports a PKCS#12 protected by "pw" and a PEM holding only the certificate.
        File.WriteAllBytes(Path.Combine(dir, "cert.p12"), certificate.Export(X509ContentType.Pkcs12, "pw"));
        File.WriteAllText(Path.Combine(dir, "cert.pem"), certificate.ExportCertificatePem());
        Assert.True(CertificateManager.ReadCert(Path.Combine(dir, "cert.p12"), "pw").HasPrivateKey);
        Assert.Equal(certificate.Thumbprint, CertificateManager.ReadCert(Path.Combine(dir, "cert.pem"), null).Thumbprint);
        // A wrong password or a missing file gives null rather than an exception.
        Assert.Null(CertificateManager.ReadCert(Path.Combine(dir, "cert.p12"), "wrong"));
        Assert.Null(CertificateManager.ReadCert(Path.Combine(dir, "missing.p12"), "pw"));
    }
}
