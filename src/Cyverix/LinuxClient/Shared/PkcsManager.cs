/*
 * Loads the PKCS#11 module whose path it is given, walks every initialized token, and either lists
 * the token's X.509 certificates or signs data with the private key that matches a chosen
 * certificate. FindAuthenticationCertificates opens a read-only session per token and wraps each
 * certificate with that token's login flags. SignData reloads the module, finds the certificate by
 * thumbprint, logs in if the token asks for it, pairs the certificate with a private key whose
 * CKA_ID hex string is equal, and signs with CKM_SHA256_RSA_PKCS. Each public call loads and
 * disposes the module inside a using block, so only the library path lives on between calls;
 * GetCertificates and GetKeys read attributes from a session their caller has opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Shared.Debug;
using Shared.Extensions;

namespace Cyverix.LinuxClient.Shared
{
    /// <summary>
    /// A certificate object read by GetCertificates: its handle, its CKA_ID as a hex string, its
    /// label, and its CKA_VALUE bytes, which are parsed as the certificate encoding.
    /// </summary>
    public class PkcsCertificate
    {
        public IObjectHandle ObjectHandle { get; set; }
        public string CkaId { get; set; }
        public string CkaLabel { get; set; }
        public byte[] CkaValue { get; set; }
    }

    /// <summary>
    /// A private key object read by GetKeys; PublicKey is filled only for RSA keys and otherwise
    /// keeps the default RSAParameters with null fields.
    /// </summary>
    public class PkcsKey
    {
        public IObjectHandle ObjectHandle { get; set; }
        public string CkaId { get; set; }
        public string CkaLabel { get; set; }
        public RSAParameters PublicKey { get; set; }
    }

    /// <summary>
    /// One certificate handed to callers, with PinRequired taken from the token's LoginRequired
    /// flag and HardwarePin from its ProtectedAuthenticationPath flag.
    /// </summary>
    public class CertWrapper
    {
        public X509Certificate2 Certificate { get; set; }
        public bool PinRequired { get; set; }
        public bool HardwarePin { get; set; }
    }

    public class PkcsManager
    {
        private readonly string _library;

        /// <summary>
        /// Returning IntPtr.Zero for every other name hands resolution back to the default probing,
        /// so only the "libdl" import is redirected.
        /// </summary>
        static PkcsManager()
        {
            // Pkcs11Interop imports dlopen from "libdl", which glibc ships only as libdl.so.2.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
                name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
        }

        public PkcsManager(string library)
        {
            // The path is not checked here; a bad path only fails when a public method loads the
            // module.
            _library = library;
        }

        /// <summary>
        /// Finds all X.509 certificate objects and reads ID, label and value for each; the
        /// attributes come back in the order requested, so indexes 0, 1 and 2 map to those three. A
        /// token with no certificates gives an empty list.
        /// </summary>
        private static List<PkcsCertificate> GetCertificates(ISession session)
        {
            List<PkcsCertificate> foundCerts = new List<PkcsCertificate>();
            List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();
            searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
            searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE,
                CKC.CKC_X_509));

            List<CKA> requiredAttributes = new List<CKA>();
            requiredAttributes.Add(CKA.CKA_ID);
            requiredAttributes.Add(CKA.CKA_LABEL);
            requiredAttributes.Add(CKA.CKA_VALUE);

            foreach (var objectHandle in session.FindAllObjects(searchTemplate))
            {
                List<IObjectAttribute> foundCert = session.GetAttributeValue(objectHandle, requiredAttributes);

                // The ID is stored as hex text so that SignData can pair certificates and keys
                // with a plain string comparison.
                string ckaId = ConvertUtils.BytesToHexString(foundCert[0].GetValueAsByteArray());
                string ckaLabel = foundCert[1].GetValueAsString();
                byte[] ckaValue = foundCert[2].GetValueAsByteArray();

                foundCerts.Add(new PkcsCertificate()
                {
                    CkaId = ckaId,
                    CkaLabel = ckaLabel,
                    CkaValue = ckaValue,
                    ObjectHandle = objectHandle
                });
            }

            return foundCerts;
        }

        /// <summary>
        /// Lists every private key object, reading ID, label and key type in one call and modulus
        /// and public exponent in a second call for each key.
        /// </summary>
        private static List<PkcsKey> GetKeys(ISession session)
        {
            List<PkcsKey> foundKeys = new List<PkcsKey>();
            IObjectAttribute classAttribute = session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY);
            foreach (var objectHandle in session.FindAllObjects(new List<IObjectAttribute>() { classAttribute }))
            {
                List<CKA> requiredAttributes = new List<CKA>();
                requiredAttributes.Add(CKA.CKA_ID);
                requiredAttributes.Add(CKA.CKA_LABEL);
                requiredAttributes.Add(CKA.CKA_KEY_TYPE);

                List<IObjectAttribute> foundKey = session.GetAttributeValue(objectHandle,
                    requiredAttributes);

                List<CKA> publicKeyAttributes = new List<CKA>();
                publicKeyAttributes.Add(CKA.CKA_MODULUS);
                publicKeyAttributes.Add(CKA.CKA_PUBLIC_EXPONENT);

                List<IObjectAttribute> foundPublicKey = session.GetAttributeValue(objectHandle,
                    publicKeyAttributes);

                string ckaId = ConvertUtils.BytesToHexString(foundKey[0].GetValueAsByteArray());
                string ckaLabel = foundKey[1].GetValueAsString();

                PkcsKey key = new PkcsKey()
                {
                    ObjectHandle = objectHandle,
                    CkaId = ckaId,
                    CkaLabel = ckaLabel
                };

                // CKA_KEY_TYPE is read as a ulong, so the CKK enum is converted before comparing;
                // keys of other types are still added, just without a public key.
                if (foundKey[2].GetValueAsUlong() == Convert.ToUInt64(CKK.CKK_RSA))
                {
                    byte[] modulus = foundPublicKey[0].GetValueAsByteArray();
                    byte[] exponent = foundPublicKey[1].GetValueAsByteArray();

                    RSAParameters publicKey = new RSAParameters()
                    {
                        Modulus = modulus,
                        Exponent = exponent
                    };
                    key.PublicKey = publicKey;
                }
                foundKeys.Add(key);
            }

            return foundKeys;
        }

        /// <summary>
        /// Returns one wrapper per X.509 certificate on every initialized token, or an empty list
        /// when no slot holds a token; all certificates from the same token share its flags.
        /// </summary>
        public List<CertWrapper> FindAuthenticationCertificates()
        {
            List<CertWrapper> certificates = new List<CertWrapper>();
            try
            {
                // Load unmanaged PKCS#11 library
                Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
                using (IPkcs11Library pkcs11Library =
                    factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, _library, AppType.MultiThreaded))
                {
                    // Show general information about loaded library
                    ILibraryInfo libraryInfo = pkcs11Library.GetInfo();

                    Log.Info("Pkcs11 Library Manufacturer: " + libraryInfo.ManufacturerId);
                    Log.Info("Pkcs11 Library Version: " + libraryInfo.LibraryVersion);

                    // Get list of all available slots with tokens
                    foreach (ISlot slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        // Get slot information
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        Log.Info(slotInfo.ManufacturerId + " " + slotInfo.SlotDescription);

                        // The slot list was already asked for slots with a token present, and this
                        // flag is checked again before the token is queried.
                        if (!slotInfo.SlotFlags.TokenPresent) continue;

                        ITokenInfo tokenInfo = slot.GetTokenInfo();
                        // A blank token cannot be opened (CKR_TOKEN_NOT_RECOGNIZED) and holds nothing.
                        if (!tokenInfo.TokenFlags.TokenInitialized) continue;

                        using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                        {
                            // A CKA_VALUE that X509Certificate2 cannot parse throws a
                            // CryptographicException, which the catch below does not match, so it
                            // ends the whole listing and reaches the caller.
                            certificates.AddRange(GetCertificates(session).Select(cert => new CertWrapper
                            {
                                Certificate = new X509Certificate2(cert.CkaValue),
                                PinRequired = tokenInfo.TokenFlags.LoginRequired,
                                HardwarePin = tokenInfo.TokenFlags.ProtectedAuthenticationPath
                            }).ToList());
                        }
                    }
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is UnmanagedException)
            {
                // Only a missing module (Pkcs11Interop reports a failed dlopen as UnmanagedException)
                // is logged here; it is rethrown, and other errors pass up unlogged.
                Log.Error("Failed to load pkcs11 library at: " + _library);
                throw;
            }

            return certificates;
        }

        /// <summary>
        /// Returns the signature from the first token holding both the certificate with this
        /// thumbprint and a private key with the same CKA_ID, or null when no token does. The pin
        /// is ignored on tokens that collect it themselves.
        /// </summary>
        public byte[] SignData(byte[] dataToSign, string thumbprint, SecureString pin = null)
        {
            try
            {
                // Load unmanaged PKCS#11 library
                Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
                using (IPkcs11Library pkcs11Library =
                    factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, _library, AppType.SingleThreaded))
                {
                    // Get list of all available slots with tokens
                    foreach (ISlot slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
                    {
                        ISlotInfo slotInfo = slot.GetSlotInfo();
                        if (!slotInfo.SlotFlags.TokenPresent) continue;

                        ITokenInfo tokenInfo = slot.GetTokenInfo();
                        // A blank token cannot be opened (CKR_TOKEN_NOT_RECOGNIZED) and holds nothing.
                        if (!tokenInfo.TokenFlags.TokenInitialized) continue;


                        using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                        {
                            if (tokenInfo.TokenFlags.ProtectedAuthenticationPath)
                            {
                                // With a null pin, Login passes no PIN, which under PKCS#11 lets a
                                // token with a protected authentication path ask for it on its own
                                // device.
                                pin = null;
                            }

                            List<PkcsCertificate> certificates = GetCertificates(session);

                            // Find chosen certificate
                            var cert = certificates.Find(cert => new X509Certificate2(cert.CkaValue).Thumbprint == thumbprint);

                            var ckaId = cert?.CkaId;

                            if (ckaId == null)
                            {
                                // A token without the certificate is skipped before any login, so
                                // unrelated tokens never prompt for a PIN.
                                continue;
                            }

                            if (tokenInfo.TokenFlags.LoginRequired)
                            {
                                // Private objects are only visible in a logged-in session, so keys
                                // are listed after the login and not before it.
                                session.Login(CKU.CKU_USER, pin?.ToSystemString());
                            }

                            List<PkcsKey> keys = GetKeys(session);

                            // Find associated private key
                            var key = keys.Find(key => key.CkaId == ckaId);

                            if (key != null)
                            {
                                IMechanism mechanism =
                                    session.Factories.MechanismFactory.Create(
                                        CKM.CKM_SHA256_RSA_PKCS);

                                // CKM_SHA256_RSA_PKCS hashes on the token, so dataToSign is the
                                // raw message and not a digest; returning here disposes the
                                // session and the module.
                                return session.Sign(mechanism, key.ObjectHandle, dataToSign);
                            }
                        }
                    }
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is UnmanagedException)
            {
                Log.Error("Failed to load pkcs11 library at: " + _library);
                throw;
            }
            catch (Pkcs11Exception e)
            {
                // Cancel, PIN length or wrong PIN, and device or host memory errors become
                // localized CryptographicExceptions without being logged; every other return value
                // is logged and reported as a general error.
                switch (e.RV)
                {
                    //User pressed cancel
                    case CKR.CKR_FUNCTION_CANCELED:
                        throw new CryptographicException(global::Shared.Client.Resources.DisplayMessages.CertificateCancelled);
                    case CKR.CKR_PIN_LEN_RANGE:
                    case CKR.CKR_PIN_INCORRECT:
                        throw new CryptographicException(global::Shared.Client.Resources.DisplayMessages
                            .CertificatePinNotValid);
                    case CKR.CKR_DEVICE_MEMORY:
                    case CKR.CKR_HOST_MEMORY:
                        throw new CryptographicException(global::Shared.Client.Resources.DisplayMessages
                            .CertificateGeneralError);
                }
                Log.Error("Pkcs11 error: " + e.Message);
                throw new CryptographicException(global::Shared.Client.Resources.DisplayMessages
                    .CertificateGeneralError);
            }

            // Reached when no token held both the certificate and a matching private key,
            // including when no token was present at all.
            return null;
        }
    }
}
