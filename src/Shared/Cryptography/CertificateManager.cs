using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;

namespace Shared.Cryptography;

public class CertificateManager(string certificateStoreName)
{
	protected string CertificateStoreName { get; } = certificateStoreName;

	/// <summary>
	/// Reads a PKCS#12 file with its password, or a PEM or DER certificate; null when the file is
	/// missing or cannot be read that way.
	/// </summary>
	public static X509Certificate2 ReadCert(string path, string password)
	{
		try
		{
			return X509Certificate2.GetCertContentType(path) == X509ContentType.Pkcs12
				? X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.Exportable)
				: X509CertificateLoader.LoadCertificateFromFile(path);
		}
		catch (System.Exception e) when (e is CryptographicException || e is System.IO.IOException || e is System.UnauthorizedAccessException)
		{
			Log.Warn($"Could not read certificate '{path}': {e.Message}");
			return null;
		}
	}
}
