/*
 * Tests the logging sinks (syslog datagrams, the file log, level filtering) and the Unix-socket
 * plumbing: the socket client factory, the service listener, and the headless server socket. It
 * also checks the file mode given to stored device scripts, the process-list claim, and how
 * FallbackPath picks a directory. Several tests bind or expect fixed system paths (/dev/log and
 * the service socket under /var/run), so they need a host where the test may create those. ModeOf
 * masks st_mode with ALLPERMS, which strips the file-type bits, so a socket and a regular file
 * with the same permissions compare equal.
 */
using System.Net.Sockets;
using System.Text;
using Cyverix.LinuxClient.Shared;
using Cyverix.LinuxClient.Shared.Service;
using Cyverix.OsxClient.Shared;
using Mono.Unix.Native;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Debug.Linux;
using Shared.Unix;
using Xunit;

namespace LinuxClient.Tests;

public class LogsAndSocketsTests
{
    private static FilePermissions ModeOf(string path)
    {
        // The stat return code is ignored; a failed stat would leave the mode unset and fail the
        // comparison.
        Syscall.stat(path, out var stat);
        return stat.st_mode & FilePermissions.ALLPERMS;
    }

    /// <summary>
    /// Replies with the same text whatever is asked, so a reply of "status" proves the listener
    /// routed the request to this provider.
    /// </summary>
    private class FixedStatus : IStatusProvider
    {
        public string Status => "status";
    }

    [Fact]
    public void SysLogSendsLocal1WithPidAndSeverity()
    {
        // When /dev/log accepts a connect, a real logger owns it and the test returns without
        // checking anything; when the connect fails, the file is a stale socket and is deleted so
        // that Bind below can succeed.
        if (File.Exists("/dev/log"))
        {
            using var probe = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
            try
            {
                probe.Connect(new UnixDomainSocketEndPoint("/dev/log"));
                return; // a system logger holds /dev/log; the line goes there
            }
            catch (SocketException)
            {
                File.Delete("/dev/log");
            }
        }
        // The 5000 ms receive timeout makes a missing datagram fail the test instead of hanging
        // it.
        using var devLog = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified) { ReceiveTimeout = 5000 };
        devLog.Bind(new UnixDomainSocketEndPoint("/dev/log"));
        try
        {
            var sysLog = new SysLog("evsatix-test");
            // The percent sign must survive unchanged, as the EndsWith check below requires.
            sysLog.Log(DateTime.Now, LogLevel.Warn, "100% logged");
            sysLog.Log(DateTime.Now, LogLevel.Exception, "fatal");
            var buffer = new byte[1024];
            var warn = Encoding.UTF8.GetString(buffer, 0, devLog.Receive(buffer));
            var fatal = Encoding.UTF8.GetString(buffer, 0, devLog.Receive(buffer));
            // Disposed only after both datagrams are read, so neither is lost to closing.
            sysLog.Dispose();
            Assert.StartsWith("<140>", warn); // local1 (17) * 8 + warning (4)
            // The tag takes the form name[pid]: message, with this test process's own pid.
            Assert.EndsWith($"evsatix-test[{Environment.ProcessId}]: 100% logged", warn);
            Assert.StartsWith("<138>", fatal); // local1 * 8 + critical (2)
        }
        finally
        {
            // Removes the socket file this test bound, so the next run starts with no stale
            // /dev/log.
            File.Delete("/dev/log");
        }
    }

    [Fact]
    public void ConnectorModeLogsUnderHomeWithChosenTimestamps()
    {
        var dir = TestHost.TempDir();
        var config = Path.Combine(dir, "evsatix.conf");
        File.WriteAllText(config, "[Settings]\nLogLevel = Info\n[Credentials]\nControllerUrl = https://c.example\nUsername = bob\nPassword = pw\n");
        // The driver socket path does not exist, so the status below reports the driver as
        // disconnected; the environment variable asks for timestamps on console lines.
        var process = TestHost.Start($"-s -c -f {config} -t /nonexistent/driver.sock", dir, ("EVSATIX_LOG_TIMESTAMPS", "true"));
        TestHost.WaitFor(() => File.Exists("/var/run/evsatix/evsatix.sock"));
        using (var ui = TestHost.Connect("/var/run/evsatix/evsatix.sock"))
        {
            // The controller URL comes back with a trailing slash, as System.Uri normalizes a bare
            // host.
            Assert.Equal("Disconnected controller=https://c.example/ user=bob certificate= driver=disconnected", TestHost.Ask(ui, "status"));
        }
        // SIGINT ends the process; the assertions below read its output only after it has exited.
        Syscall.kill(process.Id, Signum.SIGINT);
        var output = TestHost.Finish(process);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[Info\] Starting client of type Connector", output);
        // The file log lands under .evsatix/log inside the directory handed to the process, as
        // well as going to the console.
        Assert.Contains("Starting client of type Connector", File.ReadAllText(Path.Combine(dir, ".evsatix", "log", "log.log")));
    }

    [Fact]
    public void LogLevelFiltersLowerLines()
    {
        // Warn is the capture threshold, so the Info line is dropped; Fatal is recorded under the
        // Exception level name.
        var log = new LogCapture(LogLevel.Warn);
        Log.Info("dropped");
        Log.Warn("kept");
        Log.Fatal("fatal");
        Assert.Equal(new[] { "[Warn] kept", "[Exception] fatal" }, log.Lines);
    }

    [Fact]
    public void UnixSocketClientExchangesLinesAndCleansUpOnFailure()
    {
        var path = Path.Combine(TestHost.TempDir(), "driver.sock");
        using var listener = TestHost.Listen(path);
        var factory = new UnixSocketClientFactory(path, 5);
        using var client = factory.Create();
        using var server = listener.Accept();
        client.Send("hello");
        // Ask sends "world" and returns the line it reads, which is the "hello" the client sent
        // first.
        Assert.Equal("hello", TestHost.Ask(server, "world"));
        Assert.Equal("world", client.Receive());

        var missing = new UnixSocketClientFactory(path + ".missing", 5);
        // Each entry in /proc/self/fd is one open descriptor of this process.
        var handles = Directory.GetFiles("/proc/self/fd").Length;
        for (var i = 0; i < 50; i++)
        {
            Assert.ThrowsAny<Exception>(() => missing.Create());
        }
        // After 50 failed connects the count may grow by fewer than 10, so each failed Create must
        // close the socket it opened.
        Assert.True(Directory.GetFiles("/proc/self/fd").Length < handles + 10);
    }

    [Fact]
    public void ServiceListenerReplacesStaleSocketAndShutsDownWhenTheUiLeaves()
    {
        var path = Path.Combine(TestHost.TempDir(), "service.sock");
        // A regular file sits at the socket path; Start must replace it, or Bind would fail.
        File.WriteAllText(path, "stale");
        var shutdown = new ManualResetEventSlim();
        // With true, the listener raises OnShutdown once its UI disconnects; the listener built
        // with false below must keep serving instead.
        using var listener = new UnixSocketServiceListenerFactory(path, true, new EmpowerLiveAppFactory(new FixedStatus())).CreateServiceListener();
        listener.OnShutdown += shutdown.Set;
        listener.Start();
        // 0660: the owner and group may read and write the socket, and others get nothing.
        Assert.Equal(FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IWGRP, ModeOf(path));
        using (var ui = TestHost.Connect(path))
        {
            Assert.Equal("status", TestHost.Ask(ui, "x"));
            Assert.False(shutdown.IsSet);
        }
        // Disconnecting the UI must raise OnShutdown within 5 s.
        Assert.True(shutdown.Wait(5000));

        var stays = new ManualResetEventSlim();
        using var keeps = new UnixSocketServiceListener(new EmpowerLiveAppFactory(new FixedStatus()), path + "2", false);
        keeps.OnShutdown += stays.Set;
        keeps.Start();
        TestHost.Connect(path + "2").Dispose();
        // A connect followed by a disconnect must not shut this listener down within 500 ms, and
        // the next connection must still get an answer.
        Assert.False(stays.Wait(500));
        using var again = TestHost.Connect(path + "2");
        Assert.Equal("status", TestHost.Ask(again, "x"));
    }

    [Fact]
    public void ServerSocketKeepsItsFilesInItsWorkingDirectory()
    {
        var dir = TestHost.TempDir();
        var server = new global::Shared.Unix.Headless.ServerSocketCommunicationFactory().Create(dir);
        // Create makes the lock file at once, before any client connects.
        Assert.True(File.Exists(Path.Combine(dir, "evsatix.lock")));
        var opened = 0;
        server.OnConnectionOpen += communication =>
        {
            // Only the first connection's handler throws; the count reaching 2 shows that a
            // failing handler does not stop the server from accepting the next connection.
            // Interlocked is used because the handlers may run on different threads.
            if (Interlocked.Increment(ref opened) == 1)
            {
                throw new IOException("handler failed");
            }
        };
        using (var client = TestHost.Connect(Path.Combine(dir, "evsatix.sock")))
        using (var next = TestHost.Connect(Path.Combine(dir, "evsatix.sock")))
        {
            TestHost.WaitFor(() => opened == 2);
        }
        server.Dispose();
        // Disposing must delete both the socket and the lock file, leaving the directory empty.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void DeviceScriptsAreStoredOwnerExecutable()
    {
        var manager = new SettingsManager(new Cyverix.LinuxClient.Config.ApplicationSettings());
        var path = new DeviceScriptHandlerLinux(manager).StoreScript("check.sh", "#!/bin/sh\nexit 0\n");
        Assert.StartsWith(manager.ScriptsPath, path);
        // 0744: the owner may read, write and run the script; group and others may only read it.
        Assert.Equal(FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IROTH, ModeOf(path));
    }

    [Fact]
    public void ProcessListNamesRunningCommands()
    {
        // The tests run inside a dotnet process, so the list of running commands includes that
        // name.
        Assert.Contains("dotnet", new OnDemandClaimProvider().ProcessList());
    }

    [Fact]
    public void FallbackPathRules()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("EVSATIX_TEST_PATH", "/set/here");
        // A set environment variable wins over the path segments.
        Assert.Equal("/set/here", FileUtil.FallbackPath("EVSATIX_TEST_PATH", [".evsatix", "log"]));
        Environment.SetEnvironmentVariable("EVSATIX_TEST_PATH", null);
        // When the variable is unset, the segments are joined under HOME.
        Assert.Equal(Path.Combine(home, ".evsatix", "log"), FileUtil.FallbackPath("EVSATIX_TEST_PATH", [".evsatix", "log"]));
        Environment.SetEnvironmentVariable("HOME", null);
        try
        {
            // Without HOME there is nothing to build on, so the result is null.
            Assert.Null(FileUtil.FallbackPath("EVSATIX_TEST_PATH", [".evsatix", "log"]));
        }
        finally
        {
            // Restores HOME for the tests that run after this one.
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
