/*
 * Shared helpers for the tests. A module initializer gives the whole run a temporary HOME and XDG
 * folders; other helpers make temporary directories, launch the built evsatix.dll with a chosen
 * environment and collect its output, poll with a timeout, and exchange lines over Unix domain
 * sockets. The assembly attribute turns off parallel test runs, since tests share those folders,
 * process environment variables and the global logger. LogCapture replaces the program's log
 * target so that tests can search what was logged.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinuxClient.Tests;

/// <summary>
/// Starts the built program as a user would and talks to its sockets.
/// </summary>
internal static class TestHost
{
    /// <summary>
    /// The settings classes read HOME and the XDG folders once, so the whole test run gets its own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // Runs before any test code, so every settings path worked out later falls under this
        // temporary home.
        var home = TempDir();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(home, ".cache"));
    }

    public static string TempDir()
    {
        // Each call gets a unique name from a new GUID under the system temp path.
        var dir = Path.Combine(Path.GetTempPath(), "evsatix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static Process Start(string arguments, string home, params (string Name, string Value)[] environment)
    {
        var startInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "evsatix.dll")}\" {arguments}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.Environment["HOME"] = home;
        // A null home removes HOME completely; the XDG folders and bus address are dropped too, so
        // the child derives its folders from HOME and has no bus address unless one is passed in.
        if (home == null)
        {
            startInfo.Environment.Remove("HOME");
        }
        startInfo.Environment.Remove("XDG_CONFIG_HOME");
        startInfo.Environment.Remove("XDG_DATA_HOME");
        startInfo.Environment.Remove("DBUS_SESSION_BUS_ADDRESS");
        // Extra variables are applied last, so they can put back or override anything removed
        // above.
        foreach (var (name, value) in environment)
        {
            startInfo.Environment[name] = value;
        }
        return Process.Start(startInfo);
    }

    public static string Finish(Process process, int timeoutMilliseconds = 20000)
    {
        // Both streams are drained asynchronously before waiting, so a child that fills either
        // pipe can still exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutMilliseconds))
        {
            // On timeout the whole process tree is killed; the parameterless WaitForExit below
            // then also waits until the redirected output has been read to its end.
            process.Kill(true);
        }
        process.WaitForExit();
        // Standard output comes first and standard error after it; the two are not interleaved.
        return output.Result + error.Result;
    }

    public static void WaitFor(Func<bool> condition, int timeoutMilliseconds = 20000)
    {
        var watch = Stopwatch.StartNew();
        // The condition is checked before the first sleep and then every 100 ms, and the test
        // fails with "Timed out waiting." once the limit passes.
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMilliseconds, "Timed out waiting.");
            Thread.Sleep(100);
        }
    }

    public static Socket Connect(string path)
    {
        // A Receive waiting longer than 10 seconds throws a SocketException, which Ask turns into
        // null.
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 10000 };
        socket.Connect(new UnixDomainSocketEndPoint(path));
        return socket;
    }

    /// <summary>
    /// Sends one line and reads the answer line; null when the other side closed instead.
    /// </summary>
    public static string Ask(Socket socket, string line)
    {
        var answer = new StringBuilder();
        var buffer = new byte[1];
        try
        {
            socket.Send(Encoding.UTF8.GetBytes(line + "\n"));
            // Reads one byte at a time until a newline or the end of the stream, turning each byte
            // into one char.
            while (socket.Receive(buffer) == 1 && buffer[0] != '\n')
            {
                answer.Append((char)buffer[0]);
            }
        }
        catch (SocketException)
        {
            return null;
        }
        // If the peer closes, the loop ends on a byte that isn't a newline: an answer "ok\n"
        // returns "ok", while "ok" followed by a close returns null.
        return buffer[0] == '\n' ? answer.ToString() : null;
    }

    public static Socket Listen(string path)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // Binding creates the socket file at path, which must not exist yet; up to five
        // connections can wait to be accepted.
        socket.Bind(new UnixDomainSocketEndPoint(path));
        socket.Listen(5);
        return socket;
    }
}

/// <summary>
/// Collects what the program logs while it is installed as the log target.
/// </summary>
internal class LogCapture : global::Shared.Debug.Interfaces.ILogTarget
{
    public LogCapture(global::Shared.Debug.LogLevel level = global::Shared.Debug.LogLevel.Info)
    {
        // Sets the global logger and level, replacing any earlier target, so the most recently
        // created LogCapture receives everything.
        global::Shared.Debug.Log.Logger = this;
        global::Shared.Debug.Log.Level = level;
    }

    public List<string> Lines { get; } = new();

    public void Log(DateTime time, global::Shared.Debug.LogLevel level, string output)
    {
        // Log can be called from several threads, so additions to the list are serialized on it.
        lock (Lines)
        {
            // Each line is prefixed with its level, such as "[Info] Failed to load pkcs11 library
            // at: /no/such/module.so".
            Lines.Add($"[{level}] {output}");
        }
    }
}
