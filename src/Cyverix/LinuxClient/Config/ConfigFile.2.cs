/*
 * Keeps string key/value pairs in the appSettings section of a .NET configuration file and adds
 * booleans, JSON-serialized objects and Crypto-encrypted values on top of them. Open loads the
 * file, adds any missing default keys, saves and runs the PostOpen hook; reads then use that
 * loaded copy. Each SetValue reloads the file from disk, changes one key, saves and runs PostOpen
 * again. RemoveValue edits and saves the loaded copy without reloading it. A file that fails to
 * parse is deleted and opened empty.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Shared.Cryptography;
using Shared.Utility;
using log = Shared.Debug.Log;
using Serializer = Shared.Utility.Json.Serializer;

namespace Cyverix.LinuxClient.Config;

public abstract class ConfigFile
{
    private readonly string _configFileName;
    private readonly string _configFilePath;
    private readonly Dictionary<string, string> _defaultKeys;
    /// <summary>
    /// Null until OpenFile runs, and the getters, Exists and RemoveValue all dereference it, so
    /// Open or a setter must be called before any read.
    /// </summary>
    private Configuration _configurationFile;

    protected ConfigFile(string configFileName, string configFilePath,
        Dictionary<string, string> defaultKeys = null)
    {
        _configFileName = configFileName;
        _configFilePath = configFilePath;
        // A null argument becomes an empty map, so Open then adds no default keys.
        _defaultKeys = defaultKeys ?? new Dictionary<string, string>();
    }

    private string GetConfigurationFilePath()
    {
        return Path.Combine(_configFilePath, _configFileName);
    }

    public void Wipe()
    {
        try
        {
            // Any failure is swallowed, and the loaded copy is not cleared, so reads still return
            // the old values until the file is opened again.
            File.Delete(GetConfigurationFilePath());
        }
        catch
        {
        }
    }

    public void Open()
    {
        OpenFile();
        // Only absent keys get their default, so a value already in the file always wins over the
        // default.
        foreach (var k in _defaultKeys.Where(defaultPair => !Exists(defaultPair.Key)))
            SetConfigValue(k.Key, k.Value);
        _configurationFile.Save(ConfigurationSaveMode.Minimal);
        PostOpen(_configurationFile);
    }

    protected virtual void PostOpen(Configuration configurationFile)
    {
    }

    protected static string CreateFullPath(string path, string dir)
    {
        // Example: ("/home/u/.local/share", "evsatixsdp-service") gives
        // "/home/u/.local/share/evsatixsdp-service/"; the trailing slash is harmless when
        // Path.Combine later appends the file name.
        return path + "/" + dir + "/";
    }

    protected static string GetFilePath(string filepath, string filedir, string optionalEnv)
    {
        // A non-empty optionalEnv replaces both HOME and filepath; "/var/lib/x" with filedir "d"
        // gives "/var/lib/x/d/". Otherwise HOME "/home/u" gives "/home/u/.local/share/d/", and an
        // unset HOME concatenates as empty, giving "/.local/share/d/".
        var platformPath = optionalEnv;
        if (!string.IsNullOrEmpty(platformPath))
            return CreateFullPath(platformPath, filedir);
        platformPath = GetHomeDir();
        return CreateFullPath(platformPath + "/" + filepath, filedir);
    }

    private static string GetHomeDir()
    {
        return Environment.GetEnvironmentVariable("HOME");
    }

    public IEnumerable<string> GetKeysWithPrefix(string prefix)
    {
        return _configurationFile.AppSettings.Settings.AllKeys.Where(key => key.StartsWith(prefix));
    }

    public bool GetBoolean(string key, bool defaultValue = false)
    {
        var val = GetValue(key);
        // An absent key (null) and any text other than true or false in any letter case both
        // return defaultValue.
        return bool.TryParse(val, out var result) ? result : defaultValue;
    }

    public void SetBoolean(string key, bool value)
    {
        SetValue(key, value.ToString());
    }

    public T GetValue<T>(string key)
    {
        try
        {
            var s = GetValue(key);
            // An absent key yields default(T); only a FormatException is turned into default, and
            // any other exception from the serializer propagates.
            return s == null ? default : Serializer.ToObject<T>(s, null);
        }
        catch (FormatException e)
        {
            log.Warn("Failed to deserialize config " + key + " object: " + e.Message + ".");
            return default;
        }
    }

    public void SetValue<T>(string key, T obj)
    {
        var s = Serializer.ToJson(obj, null);
        SetValue(key, s);
    }

    public string GetValue(string key)
    {
        return _configurationFile.AppSettings.Settings[key]?.Value;
    }

    public void SetValue(string key, string val)
    {
        // Reloading first discards the loaded copy, so the write is applied to what is on disk
        // now.
        OpenFile();
        SetConfigValue(key, val);
        _configurationFile.Save(ConfigurationSaveMode.Minimal);
        PostOpen(_configurationFile);
    }

    public void RenameSecureKeys(string oldPrefix, string newPrefix)
    {
        foreach (var oldKey in GetKeysWithPrefix(oldPrefix))
        {
            // Replace changes every occurrence, not only the prefix: with oldPrefix "a" and
            // newPrefix "x", key "aba" becomes "xbx".
            var key = oldKey.Replace(oldPrefix, newPrefix);
            log.Info("Renaming key '$" + oldKey + "' to '$" + key + "'.");
            // The key name is passed to Crypto on both decrypt and encrypt, so the value is
            // decrypted under the old name and re-encrypted under the new one. A value that cannot
            // be decrypted comes back null, and that key is dropped rather than moved.
            var value = SecureFetch(oldKey);
            RemoveValue(oldKey);
            if (value != null)
                SecureStore(key, value);
        }
    }

    private void SetConfigValue(string key, string val)
    {
        if (Exists(key))
            _configurationFile.AppSettings.Settings[key].Value = val;
        else
            _configurationFile.AppSettings.Settings.Add(key, val);
    }

    private void OpenFile()
    {
        var filePath = GetConfigurationFilePath();
        var configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = filePath };
        try
        {
            _configurationFile =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
        }
        catch (ConfigurationErrorsException e)
        {
            // The file named by the exception is deleted with all its values, and the file is
            // opened once more; a second failure is not caught.
            log.Warn("Configuration file is corrupt: " + e.Message + ". Deleting it.");
            Filesystem.RemoveFileIfExists(e.Filename);
            _configurationFile =
                ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
        }
    }

    private bool Exists(string key)
    {
        return _configurationFile.AppSettings.Settings[key] != null;
    }

    public void RemoveValue(string key)
    {
        // Unlike SetValue, this neither reloads the file first nor runs PostOpen after saving.
        _configurationFile.AppSettings.Settings.Remove(key);
        _configurationFile.Save(ConfigurationSaveMode.Minimal);
    }

    public void SecureStore(string key, string value)
    {
        // The key name is also the second argument to Crypto, so an encrypted value cannot be read
        // back under a different key name.
        var encrypted = Crypto.Encrypt(value, key);
        SetValue(key, encrypted);
    }

    public string SecureFetch(string key)
    {
        var val = GetValue(key);
        if (val == null)
            return null;
        try
        {
            // When Crypto re-encrypts legacy data, the callback writes the new ciphertext back
            // through SetValue, which reloads and saves the file.
            return Crypto.DecryptAndMigrateLegacyIfNeeded(val, key,
                reencryptedData => { SetValue(key, reencryptedData); });
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // Undecryptable entries are removed, so the caller sees the same null as for an absent
            // key.
            log.Error("Error decrypting key '" + key + "'. Will delete it. " + e.Message);
            RemoveValue(key);
            return null;
        }
    }
}
