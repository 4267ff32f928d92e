/*
 * Groups a Pkcs11Interop key object handle with its CkaId, CkaLabel, a CkaAlwaysAuthenticate flag
 * and RSA public key parameters.
 */
using System.Security.Cryptography;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Shared.Pkcs;

public class PkcsKey {
    public IObjectHandle ObjectHandle { get; set; }
    public string CkaId { get; set; }
    public string CkaLabel { get; set; }
    public bool CkaAlwaysAuthenticate { get; set; }
    public RSAParameters PublicKey { get; set; }
}
