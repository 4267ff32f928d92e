/*
 * Declares P/Invoke entry points into a native library named credentialstorage, for profiles,
 * passwords and certificates keyed by id, with default marshaling and no managed state.
 */
using System.Runtime.InteropServices;

namespace Cyverix.LinuxClient.CredentialStorage
{
    public class LibSecretWrapper
    {
        /// <summary>
        /// The runtime probes this bare name with platform prefixes and suffixes, such as
        /// libcredentialstorage.so on Linux.
        /// </summary>
        private const string Dllname = "credentialstorage";

        /// <summary>
        /// A string return is copied from a native pointer, and the runtime then frees that buffer.
        /// </summary>
        [DllImport(Dllname)]
        public static extern string credential_storage_find_profiles();

        /// <summary>
        /// The bool return is marshaled as a four-byte integer, so any nonzero value reads as true.
        /// </summary>
        [DllImport(Dllname)]
        public static extern bool credential_storage_store_profile(string id, string profile);

        [DllImport(Dllname)]
        public static extern string credential_storage_get_profile(string id);

        [DllImport(Dllname)]
        public static extern bool credential_storage_remove_profile(string id);

        [DllImport(Dllname)]
        public static extern bool credential_storage_init(string applicationName, string keyringName);

        [DllImport(Dllname)]
        public static extern bool credential_storage_store_password(string id, string password);

        [DllImport(Dllname)]
        public static extern string credential_storage_get_password(string id);

        [DllImport(Dllname)]
        public static extern bool credential_storage_remove_password(string id);

        [DllImport(Dllname)]
        public static extern bool credential_storage_store_certificate(string alias, string id, string type, string certificate);

        [DllImport(Dllname)]
        public static extern string credential_storage_get_certificate(string id, string type);

        [DllImport(Dllname)]
        public static extern bool credential_storage_remove_certificate(string id, string type);
    }
}
