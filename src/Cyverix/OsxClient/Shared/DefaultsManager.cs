/*
 * Implements ISettingsManager over a UserSettings store. Most settings are read and written
 * through string keys, and some setters remove the key when given null. A few values are fixed
 * paths or constants. KeepCredentials, PinCaching, ManagedAppConfig and IsService live only in
 * memory and are lost with the instance.
 */
using System;
using System.Collections.Generic;
using Foundation;
using Shared.Client;
using Shared.Client.App.Interfaces;
using System.Linq;
using System.IO;

namespace Cyverix.OsxClient.Shared
{
    public class DefaultsManager : ISettingsManager
    {
        const string CONTROLLER_URL = "controller_url";
        const string SELECTED_PROVIDER = "selected_provider";
        const string RUN_SCRIPT_TIMEOUT = "run_script_timeout";
        const string AUTOSTART = "autostart";
        const string AUTOSAML = "autosaml";
        const string DISPLAY_NAME = "display_name";
        const string PENDING_UPDATE = "pending_update";
        const string USER_APPROVAL = "user_approval";
        const string PROFILE = "profile";

        const string DEFAULT_PROFILES = "default_profiles";

        private readonly UserSettings userSettings = new UserSettings();

        public DefaultsManager()
        {
            // Only the run-script timeout comes from user settings, falling back to 5000 when
            // absent. It is read once here, so later changes to that key are not seen by this
            // instance.
            TimeoutSettings = new TimeoutSettings(25, 10, 100, userSettings.GetInteger(RUN_SCRIPT_TIMEOUT, 5000), 5000, 300000);
        }

        public bool IsService { get; set; }

        public Uri ControllerUrl
        {
            get
            {
                // A missing or empty value yields null. A stored value that is not a valid
                // absolute URI makes new Uri throw UriFormatException.
                var url = userSettings.GetString(CONTROLLER_URL, null);
                if (string.IsNullOrEmpty(url))
                    return null;

                return new Uri(url);
            }
            set
            {
                if (value != null)
                {
                    userSettings.SetString(CONTROLLER_URL, value.ToString());
                } else
                {
                    userSettings.Remove(CONTROLLER_URL);
                }
            }
        }
            
        public List<string> DefaultProfiles {
            get {
                // The value is a semicolon-separated list: "a;b" gives ["a", "b"]. A missing or
                // empty value gives null rather than an empty list.
                var profiles = userSettings.GetString (DEFAULT_PROFILES, null);
                if (string.IsNullOrEmpty (profiles))
                    return null;

                return profiles.Split (";").ToList ();
            }
        }

        public byte[] SelectedProvider {
            get { return userSettings.GetBytes (SELECTED_PROVIDER); }
            set {
                if (value != null) {
                    userSettings.SetBytes (SELECTED_PROVIDER, value);
                } else {
                    userSettings.Remove (SELECTED_PROVIDER);
                }
            }
        }

        public bool DefaultRememberMe => false;

        public string PreferredAuthenticationCertificateName => null;

        public bool AutoStart {
            get { return userSettings.GetBool (AUTOSTART); }
            set { userSettings.SetBool (AUTOSTART, value); }
        }

        public bool AutoSaml {
            get { return userSettings.GetBool (AUTOSAML); }
            set { userSettings.SetBool (AUTOSAML, value); }
        }

        public bool KeepCredentials {
            get;
            set;
        }

        public bool PinCaching {
            get;
            set;
        }

        public string DisplayName {
            get {
                return userSettings.GetString (DISPLAY_NAME, null);
            }
            set {
                // Unlike ControllerUrl and SelectedProvider, a null here is passed to SetString
                // rather than removing the key.
                userSettings.SetString (DISPLAY_NAME, value);
            }
        }

        public string Profile {
            get {
                return userSettings.GetString (PROFILE, null);
            }
            set {
                userSettings.SetString (PROFILE, value);
            }
        }

        public bool HasPendingVersionUpdate {
            get {
                return userSettings.GetBool (PENDING_UPDATE);
            }
            set {
                userSettings.SetBool (PENDING_UPDATE, value);
            }
        }

        public bool HasUserApproval {
            get {
                return userSettings.GetBool (USER_APPROVAL);
            }
            set {
                userSettings.SetBool (USER_APPROVAL, value);
            }
        }

        public string ManagedAppConfig { get; set; }

        public TimeoutSettings TimeoutSettings { get; private set; }

        /// <summary>
        /// Resolves to $HOME/.evsatixsdp/scripts/ with a trailing separator, so callers can append
        /// a file name directly.
        /// </summary>
        public string ScriptsPath => $"{Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "scripts")}{Path.DirectorySeparatorChar}";

        /// <summary>
        /// Downloads land in a fixed /tmp folder shared by all users, while the temporary path
        /// below is per user under HOME.
        /// </summary>
        public string InstallerDownloadDestinationPath => "/tmp/.evsatixsdp-updates/";

        public string InstallerDownloadTemporaryPath => $"{Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "updates")}{Path.DirectorySeparatorChar}";

        public void Wipe()
        {
            userSettings.Wipe();
        }
    }
}
