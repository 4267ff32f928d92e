/*
 * Carries a Pkcs11Interop object handle with a certificate's CkaId, CkaLabel and raw CkaValue
 * bytes.
 */
namespace Shared.Pkcs;

public class PkcsCertificate {
    public Net.Pkcs11Interop.HighLevelAPI.IObjectHandle ObjectHandle { get; set; }
    public string CkaId { get; set; }
    public string CkaLabel { get; set; }
    public byte[] CkaValue { get; set; }
}
