/*
 * Starts the client as a separate process through TestHost and checks it from outside:
 * command-line handling, desktop mode (a per-user socket that serves one UI at a time, user and
 * certificate lookups, the log-level option) and headless mode (settings from a config file,
 * reload on SIGHUP, cleanup on SIGTERM, tolerance of credentials that cannot be read). Each test
 * waits for the service socket file before talking to the process, and reads its output only after
 * Finish. Most runs point the driver at a path that does not exist, so their status reports the
 * driver as disconnected.
 */
using System.Security.Cryptography.X509Certificates;
using Cyverix.LinuxClient.CredentialStorage;
using Mono.Unix.Native;
using Xunit;

namespace LinuxClient.Tests;

public class ProgramTests
{
    /// <summary>
    /// The per-user runtime directory /run/user/&lt;uid&gt;; the tests create it first, since it
    /// may be missing.
    /// </summary>
    private static readonly string DesktopSocket = $"/run/user/{Syscall.getuid()}/evsatix.service.sock";

    [Fact]
    public void HelpAndUnknownOptionsExitWithMinusOne()
    {
        var home = TestHost.TempDir();
        var help = TestHost.Start("--help", home);
        Assert.Contains("--loglevel", TestHost.Finish(help));
        // Exit statuses are 8 bits wide, so a return value of -1 shows up as 255.
        Assert.Equal(255, help.ExitCode);

        var unknown = TestHost.Start("--no-such-option", home);
        Assert.Contains("no-such-option", TestHost.Finish(unknown));
        Assert.Equal(255, unknown.ExitCode);
    }

    [Fact]
    public void DesktopModeServesOneUiAndExitsWhenItLeaves()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopSocket));
        var home = TestHost.TempDir();
        // The process gets its own bus, not the shared one.
        var process = TestHost.Start("-t /nonexistent/driver.sock", home, ("DBUS_SESSION_BUS_ADDRESS", new SessionBus().Address));
        TestHost.WaitFor(() => File.Exists(DesktopSocket));
        var stat = new Stat();
        Syscall.stat(DesktopSocket, out stat);
        Assert.Equal(FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IWGRP,
            stat.st_mode & FilePermissions.ALLPERMS);

        using (var ui = TestHost.Connect(DesktopSocket))
        {
            // Nothing is configured in the fresh home directory, so the controller and user fields
            // are empty.
            Assert.Equal("Disconnected controller= user= certificate= driver=disconnected", TestHost.Ask(ui, "status"));
            using var second = TestHost.Connect(DesktopSocket);
            // A second UI gets no answer while the first is connected, and the first keeps getting
            // answers.
            Assert.Null(TestHost.Ask(second, "status"));
            Assert.NotNull(TestHost.Ask(ui, "status"));
        }

        // Once the only UI has left, the process exits by itself with status 0 and removes its
        // socket.
        var output = TestHost.Finish(process);
        Assert.Equal(0, process.ExitCode);
        Assert.False(File.Exists(DesktopSocket));
        Assert.Contains("secrets are kept in memory only", output);
        // With no -c flag, desktop mode logs its client type as Undefined, not Connector.
        Assert.Contains("Starting client of type Undefined", File.ReadAllText(Path.Combine(home, ".evsatix", "log", "log.log")));
    }

    [Fact]
    public void DesktopModeFetchesTheUserFromGnomeKeyringAndTheCertificateFromTheCard()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopSocket));
        var home = TestHost.TempDir();
        Directory.CreateDirectory(Path.Combine(home, ".local/share/evsatixsdp-service"));
        // application.data provides the user name alice, and user.settings below selects
        // gnome-keyring.
        File.WriteAllText(Path.Combine(home, ".local/share/evsatixsdp-service/application.data"),
            "<configuration><appSettings><add key=\"Username\" value=\"alice\" /></appSettings></configuration>");
        Directory.CreateDirectory(Path.Combine(home, ".config/evsatixsdp-service"));
        File.WriteAllText(Path.Combine(home, ".config/evsatixsdp-service/user.settings"),
            "<configuration><appSettings><add key=\"keyring\" value=\"Gnome\" /></appSettings></configuration>");
        _ = SessionBus.Shared;
        Assert.True(LibSecretKeyring.TryOpen("EvsaTix", out var keyring));
        // Stores the password the process must find for alice in gnome-keyring.
        keyring.StorePassword("alice", "secret");
        // Reading the value before the process starts makes sure the card's certificate exists;
        // PKCS_LIB then points the process at the same module.
        _ = SmartCardTests.TokenCertificate.Value;

        var process = TestHost.Start("-t /nonexistent/driver.sock", home, ("DBUS_SESSION_BUS_ADDRESS", SessionBus.Shared.Address),
            ("PKCS_LIB", SmartCardTests.Module));
        TestHost.WaitFor(() => File.Exists(DesktopSocket));
        using (var ui = TestHost.Connect(DesktopSocket))
        {
            Assert.Equal("Disconnected controller= user=alice certificate=token-user driver=disconnected", TestHost.Ask(ui, "status"));
        }
        Assert.Contains("Using gnome-keyring", TestHost.Finish(process));
    }

    /// <summary>
    /// Without "login", the "default" collection is used, or else the one a create prompt makes.
    /// </summary>
    [Fact]
    public void DesktopModeFallsBackToTheDefaultGnomeCollectionOrTheOneItsPromptCreated()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopSocket));
        // Both bus setups must end with gnome-keyring in use: one offers only the "default"
        // collection, and the other creates a collection through its prompt.
        foreach (var bus in new[] { SessionBus.WithDefaultCollectionOnly(), SessionBus.WithSecretServiceThatCreatesACollection() })
        {
            var process = TestHost.Start("-t /nonexistent/driver.sock", TestHost.TempDir(), ("DBUS_SESSION_BUS_ADDRESS", bus.Address));
            TestHost.WaitFor(() => File.Exists(DesktopSocket));
            Syscall.kill(process.Id, Signum.SIGTERM);
            Assert.Contains("Using gnome-keyring.", TestHost.Finish(process));
        }
    }

    [Fact]
    public void LogLevelOptionOverridesTheStoredLevel()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopSocket));
        var home = TestHost.TempDir();
        // The --loglevel option sets Warn, so no Info line may appear in the output.
        var process = TestHost.Start("--loglevel warn -t /nonexistent/driver.sock", home);
        TestHost.WaitFor(() => File.Exists(DesktopSocket));
        Syscall.kill(process.Id, Signum.SIGTERM);
        var output = TestHost.Finish(process);
        Assert.Contains("[Warn]", output);
        Assert.DoesNotContain("[Info]", output);
    }

    [Fact]
    public void HeadlessModeServesStatusReloadsOnHupAndCleansUpOnTerm()
    {
        var dir = TestHost.TempDir();
        var config = Path.Combine(dir, "evsatix.conf");
        using var certificate = ServiceSettingsTests.SelfSigned("headless-user");
        File.WriteAllBytes(Path.Combine(dir, "cert.p12"), certificate.Export(X509ContentType.Pkcs12, "pw"));
        // The config supplies a controller, credentials and a PKCS#12 certificate protected by
        // "pw".
        File.WriteAllText(config, "[Settings]\nLogLevel = Info\n[Credentials]\nControllerUrl = https://c.example\nUsername = alice\nPassword = secret\n" +
            $"AuthenticationCertificatePath = {dir}/cert.p12\nAuthenticationCertificatePassword = pw\n");
        var driverPath = Path.Combine(dir, "driver.sock");
        // A listening driver socket, so this time the status shows driver=connected.
        using var driver = TestHost.Listen(driverPath);
        var process = TestHost.Start($"-s -f {config} -t {driverPath}", dir);
        TestHost.WaitFor(() => File.Exists("/var/run/evsatix/evsatix.sock"));
        Assert.True(File.Exists("/var/run/evsatix/evsatix.lock"));

        using (var ui = TestHost.Connect("/var/run/evsatix/evsatix.sock"))
        {
            Assert.Equal("Disconnected controller=https://c.example/ user=alice certificate=headless-user driver=connected", TestHost.Ask(ui, "status"));
        }

        // Raises the level to Error, then SIGHUP makes the process reread the file; the one-second
        // sleep gives the reload time to run before SIGTERM.
        File.WriteAllText(config, File.ReadAllText(config).Replace("LogLevel = Info", "LogLevel = Error"));
        Syscall.kill(process.Id, Signum.SIGHUP);
        Thread.Sleep(1000);
        Syscall.kill(process.Id, Signum.SIGTERM);
        var output = TestHost.Finish(process);
        Assert.Equal(0, process.ExitCode);
        Assert.Contains("Reloading configuration", output);
        // Headless mode also writes its log to the fixed file under /var/log.
        Assert.Contains("Reloading configuration", File.ReadAllText("/var/log/evsatix-headless/headless.log"));
        // Unlike the timestamped connector run, headless console lines start without a date.
        Assert.DoesNotMatch(@"^\d{4}-", output);
        // With the reloaded Error level in force, the stop message must not be printed.
        Assert.DoesNotContain("Service stopping", output);
        Assert.False(File.Exists("/var/run/evsatix/evsatix.sock"));
        // SIGTERM must remove both the socket and the lock file.
        Assert.False(File.Exists("/var/run/evsatix/evsatix.lock"));
    }

    /// <summary>
    /// Started without HOME, as service managers may start it.
    /// </summary>
    [Fact]
    public void HeadlessModeKeepsRunningWhenItsCredentialsCannotBeRead()
    {
        var dir = TestHost.TempDir();
        var config = Path.Combine(dir, "evsatix.conf");
        using var certificate = ServiceSettingsTests.SelfSigned("headless-user");
        File.WriteAllBytes(Path.Combine(dir, "cert.p12"), certificate.Export(X509ContentType.Pkcs12, "pw"));
        // The script is never made executable and the certificate password is wrong, so neither
        // credential can be read.
        File.WriteAllText(Path.Combine(dir, "password.sh"), "#!/bin/sh\necho secret\n");
        File.WriteAllText(config, $"[Credentials]\nUsername = alice\nPasswordScriptPath = {dir}/password.sh\n" +
            $"AuthenticationCertificatePath = {dir}/cert.p12\nAuthenticationCertificatePassword = wrong\n");
        // null leaves HOME unset for the process.
        var process = TestHost.Start($"-s -f {config} -t {dir}/driver.sock", null);
        TestHost.WaitFor(() => File.Exists("/var/run/evsatix/evsatix.sock"));
        using (var ui = TestHost.Connect("/var/run/evsatix/evsatix.sock"))
        {
            // The process still answers, with empty user and certificate fields.
            Assert.EndsWith(" user= certificate= driver=disconnected", TestHost.Ask(ui, "status"));
        }
        Syscall.kill(process.Id, Signum.SIGTERM);
        var output = TestHost.Finish(process);
        Assert.Contains("Could not read the credentials", output);
        Assert.Contains("Could not read certificate", output);
    }

    [Fact]
    public void HeadlessModeWithoutItsConfigFileFails()
    {
        var process = TestHost.Start("-s -f /no/such/file", TestHost.TempDir());
        Assert.Contains("Could not locate configuration file", TestHost.Finish(process));
        // A missing config file is fatal: the process exits with a nonzero status after logging
        // why.
        Assert.NotEqual(0, process.ExitCode);
    }
}
