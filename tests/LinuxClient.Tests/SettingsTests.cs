/*
 * Tests ApplicationSettings, UserSettings and SettingsManager against the temporary home that
 * TestHost sets for the whole run. Most tests start from FreshApplicationSettings, which wipes the
 * stored file and opens a new instance, so values from earlier tests don't leak in; tests run one
 * at a time because they share these files. The checks cover persistence and file mode, defaults,
 * recovery from a corrupt file, secure values bound to their name, user preferences, controller
 * URL validation, the autostart entry and the choice of PKCS library.
 */
using Cyverix.LinuxClient.Config;
using Cyverix.LinuxClient.CredentialStorage;
using Cyverix.LinuxClient.Resources;
using Cyverix.LinuxClient.Shared;
using Mono.Unix.Native;
using Xunit;

namespace LinuxClient.Tests;

public class SettingsTests
{
    /// <summary>
    /// The application settings file under Constants.DataDir, read directly to check its contents
    /// and mode.
    /// </summary>
    private static string ApplicationDataPath => Path.Combine(Constants.DataDir, "evsatixsdp-service", "application.data");

    private static ApplicationSettings FreshApplicationSettings(Dictionary<string, string> defaults = null)
    {
        // Wipes through a throwaway instance before building and opening the one returned; any
        // defaults go to the new instance's constructor.
        new ApplicationSettings().Wipe();
        var settings = new ApplicationSettings(defaults);
        settings.Open();
        return settings;
    }

    private static FilePermissions ModeOf(string path)
    {
        Syscall.stat(path, out var stat);
        // Masks st_mode down to permission bits, dropping the file type bits, so it compares with
        // S_IRUSR | S_IWUSR, which is mode 0600.
        return stat.st_mode & FilePermissions.ALLPERMS;
    }

    [Fact]
    public void ApplicationSettingsKeepValuesInAPrivateFile()
    {
        var settings = FreshApplicationSettings();
        settings.SetValue("name", "value");
        settings.SetBoolean("flag", true);
        settings.SetValue("list", new List<int> { 1, 2 });

        // A second instance opened on the same file sees all three values, so each setter writes
        // through to disk.
        var reopened = new ApplicationSettings();
        reopened.Open();
        Assert.Equal("value", reopened.GetValue("name"));
        Assert.True(reopened.GetBoolean("flag"));
        Assert.Equal(new List<int> { 1, 2 }, reopened.GetValue<List<int>>("list"));
        // Only the owner can read and write the file, both after the writes and after the removal
        // rewrites it.
        Assert.Equal(FilePermissions.S_IRUSR | FilePermissions.S_IWUSR, ModeOf(ApplicationDataPath));

        reopened.RemoveValue("name");
        Assert.Null(reopened.GetValue("name"));
        Assert.Equal(FilePermissions.S_IRUSR | FilePermissions.S_IWUSR, ModeOf(ApplicationDataPath));
    }

    [Fact]
    public void ConfigFileRules()
    {
        var settings = FreshApplicationSettings(new Dictionary<string, string> { { "kept", "default" }, { "added", "default" } });
        settings.SetValue("kept", "mine");
        // A value the user set wins over its default, and "added", which is not among this
        // instance's defaults, still reads as the default the first instance wrote to the file.
        var withDefaults = new ApplicationSettings(new Dictionary<string, string> { { "kept", "default" } });
        withDefaults.Open();
        Assert.Equal("mine", withDefaults.GetValue("kept"));
        Assert.Equal("default", withDefaults.GetValue("added"));

        // A string that isn't a boolean reads as the given fallback, as does a missing key;
        // GetValue<T> of a missing key gives null.
        Assert.False(settings.GetBoolean("kept", false));
        Assert.True(settings.GetBoolean("missing", true));
        Assert.Null(settings.GetValue<List<int>>("missing"));

        settings.SetValue("prefix.a", "1");
        settings.SetValue("prefix.b", "2");
        // Keys come back with the prefix kept; they are sorted here so the check doesn't depend on
        // their order.
        Assert.Equal(new[] { "prefix.a", "prefix.b" }, settings.GetKeysWithPrefix("prefix.").OrderBy(k => k));

        settings.Wipe();
        Assert.False(File.Exists(ApplicationDataPath));
    }

    [Fact]
    public void CorruptSettingsFileIsDeletedAndOpenedAfresh()
    {
        FreshApplicationSettings().SetValue("lost", "value");
        // Overwrites the file with truncated XML: Open then drops the old values, and later writes
        // still produce a working file.
        File.WriteAllText(ApplicationDataPath, "<configuration><appSettings><add key=");
        var settings = new ApplicationSettings();
        settings.Open();
        Assert.Null(settings.GetValue("lost"));
        settings.SetValue("new", "value");
        Assert.Contains("new", File.ReadAllText(ApplicationDataPath));
    }

    [Fact]
    public void SecureValuesDecryptOnlyUnderTheirOwnName()
    {
        var settings = FreshApplicationSettings();
        settings.SecureStore("old.secret", "s3cret");
        // The plain text never appears in the file.
        Assert.DoesNotContain("s3cret", File.ReadAllText(ApplicationDataPath));
        Assert.Equal("s3cret", settings.SecureFetch("old.secret"));

        // The stored text copied under another name does not decrypt, and after that failed fetch
        // GetValue returns null for the copy as well.
        settings.SetValue("copied", settings.GetValue("old.secret"));
        Assert.Null(settings.SecureFetch("copied"));
        Assert.Null(settings.GetValue("copied"));
        // Text that isn't Base64 fails the same way.
        settings.SetValue("garbled", "not base64!");
        Assert.Null(settings.SecureFetch("garbled"));
        Assert.Null(settings.GetValue("garbled"));

        // After renaming, the old key is gone and the value decrypts under its new name.
        settings.RenameSecureKeys("old.", "new.");
        Assert.Null(settings.GetValue("old.secret"));
        Assert.Equal("s3cret", settings.SecureFetch("new.secret"));
    }

    [Fact]
    public void SettingsManagerPreferences()
    {
        // Both stores are wiped first, so the values checked below are the defaults.
        FreshApplicationSettings();
        new UserSettings().Wipe();
        var manager = new SettingsManager(FreshApplicationSettings());
        Assert.True(manager.IsLogToFile);
        Assert.Equal(global::Shared.Debug.LogLevel.Info, manager.LogLevel);
        Assert.Equal(12000, manager.TimeoutSettings.RunScriptTimeout);
        // The scripts path lies under the XDG_CACHE_HOME that TestHost set and ends with a slash.
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("XDG_CACHE_HOME"), "evsatixsdp-service", "scripts") + "/", manager.ScriptsPath);

        // Edits user.settings on disk, turning the stored level Info into Error and adding a
        // keyring entry, then builds a new manager to show that both are read from the file.
        File.WriteAllText(Path.Combine(Constants.ConfigDir, "evsatixsdp-service", "user.settings"),
            File.ReadAllText(Path.Combine(Constants.ConfigDir, "evsatixsdp-service", "user.settings"))
                .Replace("\"Info\"", "\"Error\"").Replace("</appSettings>", "<add key=\"keyring\" value=\"kwallet\" /></appSettings>"));
        manager = new SettingsManager(new ApplicationSettings());
        Assert.Equal(global::Shared.Debug.LogLevel.Error, manager.LogLevel);
        Assert.Equal(Keyring.KWallet, manager.SelectedKeyring);
        // Setting Unspecified removes the keyring entry from the file instead of writing a value.
        manager.SelectedKeyring = Keyring.Unspecified;
        Assert.DoesNotContain("keyring", File.ReadAllText(Path.Combine(Constants.ConfigDir, "evsatixsdp-service", "user.settings")));

        manager.ProfilesControlledByAdminCollectives = new List<string> { "a", "b" };
        Assert.Equal(new[] { "a", "b" }, manager.ProfilesControlledByAdminCollectives);
        // An empty list reads back as empty, not null.
        manager.ProfilesControlledByAdminCollectives = new List<string>();
        Assert.Empty(manager.ProfilesControlledByAdminCollectives);
    }

    [Fact]
    public void InvalidControllerUrlIsReset()
    {
        var manager = new SettingsManager(FreshApplicationSettings());
        Assert.Null(manager.ControllerUrl);
        manager.ControllerUrl = new Uri("https://c.example");
        Assert.Equal(new Uri("https://c.example"), manager.ControllerUrl);

        var userSettings = new UserSettings();
        // A URL containing a space is read as null by a new manager, and the stored value is
        // blanked to an empty string; a value with no scheme also reads as null.
        userSettings.SetValue("ControllerUrl", "http://bad url");
        manager = new SettingsManager(new ApplicationSettings());
        Assert.Null(manager.ControllerUrl);
        userSettings.Open();
        Assert.Equal("", userSettings.GetValue("ControllerUrl"));
        userSettings.SetValue("ControllerUrl", "c.example");
        Assert.Null(new SettingsManager(new ApplicationSettings()).ControllerUrl);
    }

    [Fact]
    public void AutoStartWritesAnXdgAutostartEntry()
    {
        var manager = new SettingsManager(FreshApplicationSettings());
        var entry = Path.Combine(Constants.ConfigDir, "autostart", "evsatixsdp.desktop");
        // Turning AutoStart on writes an autostart .desktop entry under the config folder whose
        // Exec line runs this process's executable; turning it off deletes the file.
        manager.AutoStart = true;
        Assert.True(manager.AutoStart);
        Assert.Contains("Exec=" + Environment.ProcessPath, File.ReadAllText(entry));
        manager.AutoStart = false;
        Assert.False(manager.AutoStart);
        Assert.False(File.Exists(entry));
    }

    [Fact]
    public void PkcsLibraryPrefersAnExistingPkcsLib()
    {
        var library = Path.Combine(TestHost.TempDir(), "module.so");
        // An empty file is accepted, so a PKCS_LIB path is chosen without being a loadable module;
        // a path that doesn't exist is passed over, and the variable is cleared so later tests
        // don't see it.
        File.WriteAllText(library, "");
        Environment.SetEnvironmentVariable("PKCS_LIB", library);
        Assert.Equal(library, SettingsManager.PkcsLibrary);
        Environment.SetEnvironmentVariable("PKCS_LIB", library + ".missing");
        Assert.NotEqual(library + ".missing", SettingsManager.PkcsLibrary);
        Environment.SetEnvironmentVariable("PKCS_LIB", null);
    }
}
