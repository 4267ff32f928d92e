/*
 * Maps named preferences onto two stores: a global application settings object passed in, and a
 * per-user settings object created and opened in the constructor. Each property reads or writes
 * one key in one store, converting between text and bools, enums, URIs or a ';'-joined list, and
 * falling back to a fixed default when a value is missing or unparseable. The constructor also
 * seeds defaults and builds the fixed timeout set. Autostart and the PKCS#11 library path come
 * from the file system rather than from either store.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Shared;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.CredentialStorage;
using Shared.Debug;
using Cyverix.LinuxClient.Resources;

namespace Cyverix.LinuxClient.Shared;

public class SettingsManager : ISettingsManager
{
    private const string ControllerUrlPref = "ControllerUrl";
    private const string LogLevelPref = "LogLevel";
    private const string LogToConsolePref = "LogToConsole";
    private const string LogToFilePref = "LogToFile";
    private const string LogToSyslogPref = "LogToSyslog";
    private const string UsernamePref = "Username";
    private const string KeyringPref = "keyring";
    private const string RunScriptTimeoutPref = "runScriptTimeout";
    private const string DeviceClaimsUpdateIntervalPref = "deviceClaimsUpdateInterval";
    private const string FirstStartPref = "firstStartPref";
    private const string UserApprovalPref = "userApprovalPref";
    private const string AutoSamlPref = "autoSAMLPref";
    private const string HasPendingVersionUpdatePref = "hasPendingVersionUpdate";
    private const string ProfilePref = "profilePref";
    private const string ProfilesControlledByAdminCollectivesPref = "profilesControlledByAdminCollectivesPref";
    private const string ScriptsDisabledPref = "scriptsDisabledPref";
    private const string ConfirmedMessageOfTheDayPref = "ConfirmedMessageOfTheDayPref";
    /// <summary>
    /// The global config object
    /// </summary>
    private readonly ApplicationSettings _applicationSettings;
    /// <summary>
    /// The user specific config object
    /// </summary>
    private readonly UserSettings _userSettings;

    public SettingsManager(ApplicationSettings applicationSettings)
    {
        _applicationSettings = applicationSettings;
        // Runs on every construction, so these two application-level values are overwritten with
        // an empty URL and Info each time a manager is built.
        _applicationSettings.SetValue(ControllerUrlPref, "");
        _applicationSettings.SetValue(LogLevelPref, LogLevel.Info.ToString());

        // These defaults go to the user store, so user-level reads of the controller URL and log
        // level start from an empty string and Info.
        var defaultUserSettings = new Dictionary<string, string> { { ControllerUrlPref, "" }, { LogLevelPref, LogLevel.Info.ToString() }};
        _userSettings = new UserSettings(defaultUserSettings);
        // Opened here, before any property reads a user value.
        _userSettings.Open();

        // Both overrides come from the application store, not the user store; a missing or
        // non-numeric value falls back, e.g. no entry gives 12000 ms.
        if (!int.TryParse(_applicationSettings.GetValue(RunScriptTimeoutPref), out int runScriptTimeout))
        {
            runScriptTimeout = 12000;
        }

        if (!int.TryParse(_applicationSettings.GetValue(DeviceClaimsUpdateIntervalPref), out int deviceClaimsUpdateInterval))
        {
            // Five minutes, i.e. 300000 ms.
            deviceClaimsUpdateInterval = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
        }

        // Only the script timeout and claims interval are configurable; the polling values are
        // fixed.
        TimeoutSettings = new TimeoutSettings(
            pollUrlSleepInMilliseconds: 25,
            pollSlowServerInMilliseconds: 10,
            pollCredentialInterval: 100,
            runScriptTimeoutInMilliseconds: runScriptTimeout,
            statusPollingsForTimeoutInMilliseconds: 5000,
            deviceClaimsUpdateIntervalInMilliseconds: deviceClaimsUpdateInterval);
    }

    public TimeoutSettings TimeoutSettings { get; }

    public bool IsLogToConsole
    {
        // An unset key counts as true, so all three log outputs start enabled.
        get => _userSettings.GetBoolean(LogToConsolePref, defaultValue: true);
        set => _userSettings.SetBoolean(LogToConsolePref, value);
    }

    public bool IsLogToFile
    {
        get => _userSettings.GetBoolean(LogToFilePref, defaultValue: true);
        set => _userSettings.SetBoolean(LogToFilePref, value);
    }

    public bool IsLogToSyslog
    {
        get => _userSettings.GetBoolean(LogToSyslogPref, defaultValue: true);
        set => _userSettings.SetBoolean(LogToSyslogPref, value);
    }

    /// <summary>
    /// Kept in the application store, not per user, and read as false until set.
    /// </summary>
    public bool FirstStart
    {
        get => _applicationSettings.GetBoolean(FirstStartPref, false);
        set => _applicationSettings.SetBoolean(FirstStartPref, value);
    }

    public string Username
    {
        get => _applicationSettings.GetValue(UsernamePref);
        set => _applicationSettings.SetValue(UsernamePref, value);
    }

    public Keyring SelectedKeyring
    {
        get
        {
            string keyringValue = _userSettings.GetValue(KeyringPref);
            // Parsing ignores case, so lower-case stored text still matches; numeric text is also
            // accepted by Enum.TryParse.
            if (Enum.TryParse(keyringValue, true, out Keyring keyring))
            {
                return keyring;
            }

            return Keyring.Unspecified;
        }
        set
        {
            // Unspecified is not stored: the key is removed, and the getter then falls back to
            // Unspecified.
            if (value == Keyring.Unspecified)
            {
                _userSettings.RemoveValue(KeyringPref);
                return;
            }

            _userSettings.SetValue(KeyringPref, value.ToString());
        }
    }

    public string Profile
    {
        get => _userSettings.GetValue(ProfilePref);
        set => _userSettings.SetValue(ProfilePref, value);
    }

    public LogLevel LogLevel
    {
        get
        {
            string logLevel = _userSettings.GetValue(LogLevelPref);
            // Unlike the keyring, this parse is case-sensitive, so text that differs only in case
            // yields Info.
            if (Enum.TryParse(logLevel, out LogLevel parsedLogLevel))
            {
                return parsedLogLevel;
            }

            return LogLevel.Info;
        }
    }

    public Uri ControllerUrl
    {
        get
        {
            string controllerUrl = _userSettings.GetValue(ControllerUrlPref);
            if (string.IsNullOrEmpty(controllerUrl))
            {
                return null;
            }

            // Only absolute strings pass, since new Uri with a relative string throws.
            if (Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute))
            {
                return new Uri(controllerUrl);
            }

            //Invalid controllerUrl reset
            _userSettings.SetValue(ControllerUrlPref, "");
            return null;
        }
        set
        {
            // Null is stored as an empty string, which the getter turns back into null.
            string controllerUrl = "";
            if (value != null)
            {
                controllerUrl = value.ToString();
            }
            _userSettings.SetValue(ControllerUrlPref, controllerUrl);
        }
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get
        {
            string storedValues = _userSettings.GetValue(ProfilesControlledByAdminCollectivesPref);
            // Empty segments are dropped, e.g. "a;;b;" gives ["a", "b"], and a missing key gives
            // an empty list instead of null.
            var entries = storedValues?.Split(";")
                .Where(x => !String.IsNullOrEmpty(x))
                .ToList();
            if (entries == null)
            {
                entries = new List<string>();
            }

            return entries;
        }
        set
        {
            // A null or empty list removes the key rather than storing an empty string.
            if (value?.Any() == true)
            {
                _userSettings.SetValue(ProfilesControlledByAdminCollectivesPref, string.Join(";", value));
            }
            else
            {
                _userSettings.RemoveValue(ProfilesControlledByAdminCollectivesPref);
            }
        }
    }

    public bool AutoStart
    {
        get => AutostartHelper.CheckAutostartExists();
        set
        {
            // Checks the current state first so autostart is enabled or disabled only when it must
            // change.
            bool currentValue = AutostartHelper.CheckAutostartExists();
            if (value && !currentValue)
            {
                AutostartHelper.EnableAutostart();
            }
            else if (!value & currentValue)
            {
                AutostartHelper.DisableAutostart();
            }
        }
    }

    public bool AutoSaml
    {
        get => _userSettings.GetBoolean(AutoSamlPref, false);
        set => _userSettings.SetBoolean(AutoSamlPref, value);
    }

    public bool HasUserApproval
    {
        get => _userSettings.GetBoolean(UserApprovalPref, false);
        set => _userSettings.SetBoolean(UserApprovalPref, value);
    }

    /// <summary>
    /// Falls back to ~/.cache when XDG_CACHE_HOME is unset, e.g.
    /// /home/x/.cache/evsatixsdp-service/scripts/. The trailing separator is part of the result, so
    /// callers can append file names directly.
    /// </summary>
    public string ScriptsPath => Path.Combine(Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? Path.Combine(Constants.HomeDir, ".cache"), "evsatixsdp-service", "scripts") + Path.DirectorySeparatorChar;

    /// <summary>
    /// Static and recomputed on each access, so it probes the file system every time.
    /// </summary>
    public static string PkcsLibrary => GetPkcs11LibraryPath();

    public bool HasPendingVersionUpdate
    {
        get => _userSettings.GetBoolean(HasPendingVersionUpdatePref, false);
        set => _userSettings.SetBoolean(HasPendingVersionUpdatePref, value);
    }

    public string ConfirmedMessageOfTheDay
    {
        get => _userSettings.GetValue(ConfirmedMessageOfTheDayPref);
        set => _userSettings.SetValue(ConfirmedMessageOfTheDayPref, value);
    }

    /// <summary>
    /// Read-only here; nothing in this class sets it, so it is false unless the user store already
    /// holds it.
    /// </summary>
    public bool AreScriptsDisabled =>
        _userSettings.GetBoolean(ScriptsDisabledPref, defaultValue: false);

    public void Wipe()
    {
        // Clears the application store first, then the user store.
        _applicationSettings.Wipe();
        _userSettings.Wipe();
    }

    private static string GetPkcs11LibraryPath()
    {
        var ubuntuPath = Environment.GetEnvironmentVariable("PKCS_LIB");
        // The PKCS_LIB variable is tried first, then the fixed paths in order; an unset variable
        // adds null, which File.Exists treats as not existing.
        var entries = new List<string> { ubuntuPath, "/usr/lib/x86_64-linux-gnu/pkcs11/opensc-pkcs11.so", "/usr/lib64/opensc-pkcs11.so", "/usr/lib/opensc-pkcs11.so" };

        // Returns the first path that exists, or null when none does.
        return entries.Find(File.Exists);
    }
}
