/*
 * Keeps client settings in the standard user defaults and writes them out with Synchronize after
 * every change. Byte arrays are stored as Base64 strings; a null or empty array is saved as an
 * empty string, which GetBytes reads back as null.
 */
using System;
using Foundation;

namespace Cyverix.OsxClient.Shared
{
    public class UserSettings
    {
        private NSUserDefaults Defaults => NSUserDefaults.StandardUserDefaults;

        public string GetString(string key, string defaultValue = null)
        {
            return Defaults.StringForKey(key) ?? defaultValue;
        }

        public void SetString(string key, string value)
        {
            Defaults.SetString(value, key);
            Defaults.Synchronize();
        }

        public int GetInteger(string key, int defaultValue = 0)
        {
            nint value = Defaults.IntForKey(key);
            // A stored 0 can't be told from a missing key, so it returns defaultValue; e.g. 0
            // stored with default 5 reads as 5.
            return value != 0 ? (int) value : defaultValue;
        }

        public bool GetBool(string key)
        {
            return Defaults.BoolForKey(key);
        }

        public void SetBool(string key, bool value)
        {
            Defaults.SetBool(value, key);
            Defaults.Synchronize();
        }

        public byte[] GetBytes(string key)
        {
            string value = Defaults.StringForKey(key);
            if (value != null && !string.IsNullOrEmpty(value))
            {
                // Text that isn't valid Base64 makes FromBase64String throw FormatException.
                return Convert.FromBase64String(value);
            }

            return null;
        }

        public void SetBytes(string key, byte[] value)
        {
            if (value == null || value.Length == 0)
            {
                Defaults.SetString("", key);
            }
            else
            {
                var base64 = Convert.ToBase64String(value);
                Defaults.SetString(base64, key);
            }
            Defaults.Synchronize();
        }

        public void Remove(string key)
        {
            Defaults.RemoveObject(key);
            Defaults.Synchronize();
        }

        public void Wipe()
        {
            // Removes every key in the domain named by the main bundle identifier.
            Defaults.RemovePersistentDomain(NSBundle.MainBundle.BundleIdentifier);
            Defaults.Synchronize();
        }
    }
}
