/*
 * Maps named preference keys onto two stores: the ApplicationSettings passed in, and a
 * UserSettings created and opened in the constructor with defaults for the controller URL and log
 * level. Typed properties parse the stored strings into booleans, enums, a Uri and a string list,
 * and most fall back to a fixed default when a value is missing or unparsable. The constructor
 * also reads two timeout values once and freezes them into TimeoutSettings. AutoStart is backed by
 * AutostartHelper rather than either store, and Wipe clears both stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.CredentialStorage;
using Cyverix.LinuxClient.Resources;
using Constants = Cyverix.LinuxClient.Resources.Constants;

namespace Cyverix.LinuxClient.Shared
{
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

		private readonly ApplicationSettings _applicationSettings;
		private readonly UserSettings _userSettings;

		public SettingsManager(ApplicationSettings applicationSettings)
		{
			_applicationSettings = applicationSettings;
			
			// Every construction overwrites these two application-setting values; the getters
			// below read the user-settings copies instead.
			_applicationSettings.SetValue(ControllerUrlPref, "");
			_applicationSettings.SetValue(LogLevelPref, "Info");

			
			var userSettingsDefaults = new Dictionary<string, string>
			{
				{ControllerUrlPref, ""}, 
				{LogLevelPref, "Info"}
			};
			_userSettings = new UserSettings(userSettingsDefaults);
			// Opened before any property is read, since nearly every property below goes through
			// _userSettings.
			_userSettings.Open();
			

			// A missing or non-integer value such as "abc" makes TryParse fail, so 12000 is used.
			if (!int.TryParse(_applicationSettings.GetValue(RunScriptTimeoutPref), out var runScriptTimeout))
			{
				runScriptTimeout = 12000;
			}
			if (!int.TryParse(_applicationSettings.GetValue(DeviceClaimsUpdateIntervalPref), out var deviceClaimsUpdateInterval))
			{
				deviceClaimsUpdateInterval = 300000;
			}
			// Only the script timeout and claims interval come from settings; they are read once,
			// so later store changes do not reach TimeoutSettings.
			TimeoutSettings = new TimeoutSettings(25, 10, 100, runScriptTimeout, 5000, deviceClaimsUpdateInterval);
		}

		public TimeoutSettings TimeoutSettings { get; }
		public bool IsLogToConsole
		{
			// All three log targets default to true when the key is unset.
			get => _userSettings.GetBoolean(LogToConsolePref, true);
			set => _userSettings.SetBoolean(LogToConsolePref, value);
		}
		public bool IsLogToFile
		{
			get => _userSettings.GetBoolean(LogToFilePref, true);
			set => _userSettings.SetBoolean(LogToFilePref, value);
		}
		public bool IsLogToSyslog
		{
			get => _userSettings.GetBoolean(LogToSyslogPref, true);
			set => _userSettings.SetBoolean(LogToSyslogPref, value);
		}
		/// <summary>
		/// Kept in application settings, unlike most flags here, which live in user settings.
		/// </summary>
		public bool FirstStart
		{
			get => _applicationSettings.GetBoolean(FirstStartPref, false);
			set => _applicationSettings.SetBoolean(FirstStartPref, value);
		}

		/// <summary>
		/// Returned as stored, with no default applied.
		/// </summary>
		public string Username
		{
			get => _applicationSettings.GetValue(UsernamePref);
			set => _applicationSettings.SetValue(UsernamePref, value);
		}

		public Keyring SelectedKeyring
		{get
			{
				// Parsing ignores case, so "gnome" and "Gnome" map to the same member; a missing
				// or unknown name yields Unspecified.
				if(Enum.TryParse<Keyring>(_userSettings.GetValue(KeyringPref), true, out var value))
				{
					return value;
				}
				return Keyring.Unspecified;
			}
			set
			{
				// Unspecified is never written; removing the key makes the getter fall back to
				// Unspecified anyway.
				if (value == Keyring.Unspecified)
				{
					_userSettings.RemoveValue(KeyringPref);
				}
				else
				{
					_userSettings.SetValue(KeyringPref, value.ToString());
				}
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
				// Parsing here is case-sensitive, unlike the keyring; anything unparsable reads as
				// Info, and there is no setter.
				if(Enum.TryParse<LogLevel>(_userSettings.GetValue(LogLevelPref), out var logLevel))
				{
					return logLevel;
				}
				return LogLevel.Info;
			}
		}
		public Uri ControllerUrl
		{
			// Reading has a side effect: a stored value that is not a well-formed absolute URI is
			// reset to "" and null is returned.
			get
			 {
				var value = _userSettings.GetValue(ControllerUrlPref);
				if (string.IsNullOrEmpty(value))
				{
					return null;
				}
				if(Uri.IsWellFormedUriString(value, UriKind.Absolute))
				{
					return new Uri(value);	
				}
				_userSettings.SetValue(ControllerUrlPref, "");
				return null;
			}
			 set
			 {
				 // Null is stored as "", which the getter turns back into null.
				 var url = "";
				 if (value != null)
				 {
					 url = value.ToString();
				 }
				 _userSettings.SetValue(ControllerUrlPref, url);
			 }
		}
		public IReadOnlyList<string> ProfilesControlledByAdminCollectives
		{
			// Entries are ';'-separated and empty pieces are dropped, so "a;;b;" reads as [a, b];
			// a missing key gives an empty list.
			get => _userSettings.GetValue(ProfilesControlledByAdminCollectivesPref)
				?.Split(";")
				.Where(x => !string.IsNullOrEmpty(x))
				.ToList() ?? new List<string>();
			set
			{
				// A null or empty list removes the key rather than storing "", which reads back as
				// an empty list either way.
				if (value != null && value.Any())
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
				// The helper is called only when the requested state differs from what currently
				// exists.
				var hasAutostart = AutostartHelper.CheckAutostartExists();
				if (value && !hasAutostart)
				{
					AutostartHelper.EnableAutostart();
				}
				else if (!value && hasAutostart)
				{
					AutostartHelper.DisableAutostart();
				}
			}
		}

		public bool AutoSaml {
			get => _userSettings.GetBoolean(AutoSamlPref, false);
			set => _userSettings.SetBoolean(AutoSamlPref, value);
		}
		
		public bool HasUserApproval
		{
			get => _userSettings.GetBoolean(UserApprovalPref, false);
			set => _userSettings.SetBoolean(UserApprovalPref, value);
		}
		
		/// <summary>
		/// Uses XDG_CACHE_HOME when set, else HomeDir/.cache, giving for example
		/// HomeDir/.cache/evsatixsdp-service/scripts/ with a trailing separator.
		/// </summary>
		public string ScriptsPath => Path.Combine(
			Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? Path.Combine(Constants.HomeDir, ".cache"),
			"evsatixsdp-service", "scripts") + Path.DirectorySeparatorChar;
			
		/// <summary>
		/// Static and recomputed on every access, so file checks run each time.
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
		/// Read-only here.
		/// </summary>
		public bool AreScriptsDisabled => _userSettings.GetBoolean(ScriptsDisabledPref, false);

		public void Wipe()
		{
			// Clears both stores; this instance keeps using them afterwards.
			_applicationSettings.Wipe();
			_userSettings.Wipe();
		}
		private static string GetPkcs11LibraryPath()
		{
			var pkcsEnvPath = Environment.GetEnvironmentVariable("PKCS_LIB");
			// Find returns the first existing path, checking PKCS_LIB first, then the three fixed
			// paths in order; an unset variable becomes "", which File.Exists rejects, and null is
			// returned if none exists.
			return new List<string> { pkcsEnvPath ?? "", "/usr/lib/x86_64-linux-gnu/pkcs11/opensc-pkcs11.so",
				"/usr/lib64/opensc-pkcs11.so", "/usr/lib/opensc-pkcs11.so" }.Find(File.Exists);
		}
	}
} 
