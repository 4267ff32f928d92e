using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Json;
using Cyverix.LinuxClient.Resources;

namespace Cyverix.LinuxClient.Config;

/// <summary>
///     Manages the client's configuration file.
/// </summary>
public abstract class ConfigFile
{
    /// <summary>
    ///     Constructor that add initial keys if exists and is provided.
    /// </summary>
    /// <param name="defaultKeys">The configuration you want to add if the keys are missing from the configuration file</param>
    protected ConfigFile(string configFileName, string configFilePath,
        Dictionary<string, string>? defaultKeys = null)
    {
        // Defaults are copied by reference; entries added to the caller's dictionary later still
        // apply on the next Open.
        _configFileName = configFileName;
        _configFilePath = configFilePath;
        _defaultKeys = defaultKeys ?? new Dictionary<string, string>();
    }

    private readonly string _configFileName;
    private readonly string _configFilePath;
    private readonly Dictionary<string, string> _defaultKeys;
    private Configuration? _configurationFile;

    /// <summary>
    /// GetFilePath returns a path ending in "/", e.g. "/home/u/.config/d/" + "user.settings" gives
    /// "/home/u/.config/d/user.settings".
    /// </summary>
    private string GetConfigurationFilePath()
    {
        return Path.Combine(_configFilePath, _configFileName);
    }

    /// <summary>
    ///     Handy method that removes the configuration file. Swallows any exception.
    /// </summary>
    public void Wipe()
    {
        try
        {
            File.Delete(GetConfigurationFilePath());
        }
        catch
        {
            // ignored
        }
    }

    public void Open()
    {
        // Defaults fill only keys that are absent, so values already in the file are never
        // overwritten. One Save covers all of them.
        OpenFile();
        foreach (var defaultPair in _defaultKeys.Where(defaultPair => !Exists(defaultPair.Key)))
            SetConfigValue(defaultPair.Key, defaultPair.Value);

        _configurationFile?.Save();
        // PostOpen runs only when a configuration object exists.
        if (_configurationFile == null)
        {
            Log.Warn("Configuration file was null after opening; cannot run PostOpen.");
            return;
        }

        PostOpen(_configurationFile);
    }

    protected virtual void PostOpen(Configuration configurationFile)
    {
    }

    protected static string CreateFullPath(string path, string dir)
    {
        // Always ends with "/", e.g. ("/home/u/.config", "d") gives "/home/u/.config/d/".
        return path + "/" + dir + "/";
    }

    protected static string GetFilePath(string filepath, string filedir, string optionalEnv)
    {
        // A non-empty override wins and filepath is ignored. Otherwise the path is
        // $HOME/filepath/filedir.
        var path = optionalEnv;
        if (!string.IsNullOrEmpty(path))
            return CreateFullPath(path, filedir);
        // If HOME is unset, null concatenates as empty and the result becomes "/.config/d/".
        path = GetHomeDir();
        return CreateFullPath(path + "/" + filepath, filedir);
    }

    private static string GetHomeDir()
    {
        return Environment.GetEnvironmentVariable("HOME");
    }

    // ReSharper disable once UnusedMember.Global
    public IEnumerable<string?>? GetKeysWithPrefix(string prefix)
    {
        // Null until Open or SetValue has loaded the file.
        return _configurationFile?.AppSettings.Settings.AllKeys.Where(key => key.StartsWith(prefix));
    }

    /// <summary>
    ///     Returns the Boolean associated to the key, or the defaultValue if don't exists
    /// </summary>
    public bool GetBoolean(string key, bool defaultValue = false)
    {
        // A missing key or text that bool.TryParse rejects gives defaultValue.
        return bool.TryParse(GetValue(key), out var value) ? value : defaultValue;
    }

    /// <summary>
    ///     Sets or adds the pair key-value in the configuration file
    /// </summary>
    /// <param name="key">The key corresponding to the new value</param>
    /// <param name="value">The bool value</param>
    public void SetBoolean(string key, bool value)
    {
        // Writes "True" or "False", which GetBoolean parses back.
        SetValue(key, value.ToString());
    }

    /// <summary>
    ///     Return the deserialized Object associated to the key
    /// </summary>
    /// <typeparam name="T">The type of the object</typeparam>
    /// <param name="key">The key corresponding to the value obtained</param>
    /// <returns>The deserialized object</returns>
    public T? GetValue<T>(string key)
    {
        try
        {
            var serializedObject = GetValue(key);
            // A missing key gives default(T). Only FormatException is caught; other serializer
            // errors propagate.
            return serializedObject == null ? default : Serializer.ToObject<T>(serializedObject);
        }
        catch (FormatException e)
        {
            Log.Warn($"Failed to deserialize config {key} object: {e.Message}.");
            return default;
        }
    }

    /// <summary>
    ///     Sets or adds the pair key-value in the configuration file
    /// </summary>
    /// <param name="key">The key corresponding to the new value</param>
    /// <param name="obj">The object you want to be set.</param>
    public void SetValue<T>(string key, T obj)
    {
        var json = Serializer.ToJson(obj);
        SetValue(key, json);
    }

    /// <summary>
    ///     Return the value associated to the key
    /// </summary>
    /// <param name="key">The key corresponding to the value obtained</param>
    /// <returns>The corresponding value</returns>
    public string? GetValue(string key)
    {
        // Reads the loaded snapshot without reopening, so it returns null before the first load
        // and does not see edits made since.
        return _configurationFile?.AppSettings.Settings[key]?.Value;
    }

    /// <summary>
    ///     Sets or adds the pair key-value in the configuration file
    /// </summary>
    /// <param name="key">The key corresponding to the new value</param>
    /// <param name="val">The new value</param>
    public void SetValue(string key, string? val)
    {
        // Every write reloads from disk first, so the change is applied to the current file. It
        // then saves and reruns PostOpen.
        OpenFile();
        SetConfigValue(key, val);
        _configurationFile?.Save();
        if (_configurationFile == null)
        {
            Log.Warn("Configuration file was null after opening; cannot run PostOpen.");
            return;
        }

        PostOpen(_configurationFile);
    }

    // ReSharper disable once UnusedMember.Global
    public void RenameSecureKeys(string oldPrefix, string newPrefix)
    {
        foreach (var key in GetKeysWithPrefix(oldPrefix) ?? Array.Empty<string>())
        {
            // Replace swaps every occurrence, not just the prefix, e.g. "a.x.a" with "a" to "b"
            // gives "b.x.b".
            var newKey = key.Replace(oldPrefix, newPrefix);
            Log.Info($"Renaming key '{key}' to '{newKey}'.");
            // Encryption takes the key name as input, so values are decrypted under the old name
            // and re-encrypted under the new one rather than copied.
            var value = SecureFetch(key);
            // A value that fails to decrypt has already been removed by SecureFetch and is not
            // recreated.
            RemoveValue(key);
            if (value != null)
                SecureStore(newKey, value);
        }
    }

    private void SetConfigValue(string key, string? val)
    {
        // The indexer returns null for a missing key, so new keys must go through Add.
        if (Exists(key))
            _configurationFile?.AppSettings.Settings[key].Value = val;
        else
            _configurationFile?.AppSettings.Settings.Add(key, val);
    }

    private void OpenFile()
    {
        var configFullPath = GetConfigurationFilePath();
        var map = new ExeConfigurationFileMap
        {
            ExeConfigFilename = configFullPath
        };
        try
        {
            // Only the mapped file is opened. A missing file yields an empty configuration that
            // Save creates.
            _configurationFile = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
        // just delete and start all over again
        catch (ConfigurationErrorsException ex)
        {
            // Deleting a corrupt file loses every stored setting and secret. If the reopen fails
            // again, the exception propagates.
            Log.Warn("Configuration file is corrupt: " + ex.Message + ". Deleting it.");
            Filesystem.RemoveFileIfExists(ex.Filename);
            _configurationFile = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }

    private bool Exists(string key)
    {
        // False when no file is loaded.
        return _configurationFile?.AppSettings.Settings[key] != null;
    }

    /// <summary>
    ///     Remove the stored value associated with the key.
    /// </summary>
    /// <param name="key">The key of the value to obtain and delete.</param>
    public void RemoveValue(string key)
    {
        // Removes from the loaded snapshot without reopening, then writes that snapshot and
        // reruns PostOpen, since the save recreates the file.
        _configurationFile?.AppSettings.Settings.Remove(key);
        _configurationFile?.Save();
        if (_configurationFile != null)
            PostOpen(_configurationFile);
    }

    /// <summary>
    ///     Encrypts a value and stores it under the given key.
    /// </summary>
    /// <param name="key">Where to store the encrypted data</param>
    /// <param name="value">The data to be encrypted.</param>
    public void SecureStore(string key, String? value)
    {
        // The key name is an input to encryption, so the stored value only decrypts under the same
        // key.
        var encrypted = Crypto.Encrypt(value, key);
        SetValue(key, encrypted);
    }

    /// <summary>
    ///     Decrypts the value stored under the given key.
    /// </summary>
    /// <param name="key">The key with the encrypted data.</param>
    public string? SecureFetch(String key)
    {
        var data = GetValue(key);
        if (data == null)
            return null;
        try
        {
            // Data in the legacy format is re-encrypted and written back during the fetch.
            return Crypto.DecryptAndMigrateLegacyIfNeeded(data, key, reencryptedData =>
            {
                SetValue(key, reencryptedData);
            });
        }
        catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException)
        {
            // Undecryptable values are removed so later fetches return null. Other exception types
            // propagate.
            Log.Error("Error decrypting key '" + key + "'. Will delete it. " + e.Message);
            RemoveValue(key);
            return null;
        }
    }
}
