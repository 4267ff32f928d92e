/*
 * Linux certificate manager that forwards the store name to its base and adds a static RSA signing
 * helper.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography;

namespace Cyverix.LinuxClient.Shared
{
    public class LinuxCertificateManager : CertificateManager
    {
        public LinuxCertificateManager(string certificateStoreName) : base(certificateStoreName)
        {
        }

        /// <summary>
        /// Signs with SHA-512 and PKCS#1 v1.5 padding; requiresPin is always false here, and null
        /// is returned when the certificate has no RSA private key.
        /// </summary>
        public static byte[]? SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
        {
            // The using declaration disposes the key handle when the method returns.
            using var rsa = certificate.GetRSAPrivateKey();
            {
                requiresPin = false;

                if (rsa == null)
                {
                    return null;
                }

                return rsa.SignData(data, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
