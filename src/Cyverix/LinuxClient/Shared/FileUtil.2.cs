/*
 * Resolves a path from an environment variable, or else builds one under HOME from the given
 * components.
 */
namespace Cyverix.LinuxClient.Shared;

public class FileUtil
{
    /// <summary>
    /// A set variable is returned as is, even when empty; with it unset and HOME=/home/u,
    /// components ["a","b"] give /home/u/a/b, and with HOME unset too, null.
    /// </summary>
    public static string? FallbackPath(string environmentVariable, string[] fallbackPathComponents)
    {
        var e = Environment.GetEnvironmentVariable(environmentVariable);
        if (e != null)
        {
            return e;
        }

        var home = Environment.GetEnvironmentVariable("HOME");
        if (home == null)
        {
            return null;
        }

        var components = new List<string>();
        components.Add(home);
        components.AddRange(fallbackPathComponents);
        return Path.Combine(components.ToArray());
    }
}
