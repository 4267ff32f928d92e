/*
 * Signs data with a certificate's RSA private key using SHA-512 and PKCS#1 v1.5 padding. It
 * returns null when the certificate has no RSA private key, and never reports that a PIN is
 * needed.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography;

namespace Cyverix.LinuxClient.Shared;

public class LinuxCertificateManager(string certificateStoreName) : CertificateManager(certificateStoreName)
{
    public static byte[] SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
    {
        using var rsaKey = certificate.GetRSAPrivateKey();
        requiresPin = false;

        return rsaKey?.SignData(data, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }
}
