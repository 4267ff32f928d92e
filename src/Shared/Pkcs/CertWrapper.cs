/*
 * Holds an X509 certificate together with two flags about PIN entry for it.
 */
using System.Security.Cryptography.X509Certificates;

namespace Shared.Pkcs;

public class CertWrapper {
    public X509Certificate2 Certificate { get; set; }
    public bool PinRequired { get; set; }
    public bool HardwarePin { get; set; }
}
