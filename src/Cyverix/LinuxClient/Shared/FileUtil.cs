using Shared.Debug;
using Shared.Client.Logic.Components.AutoUpdate;

namespace Cyverix.LinuxClient.Shared;

public class FileUtil
{
    /// <summary>
    /// Any set value of the variable wins; otherwise HOME plus the components, e.g. /home/u +
    /// [".evsatix","log"] gives /home/u/.evsatix/log, or null without HOME.
    /// </summary>
    public static string FallbackPath(string environmentVariable, string[] fallbackPathComponents)
    {
        var envValue = Environment.GetEnvironmentVariable(environmentVariable);
        if (envValue != null)
        {
            return envValue;
        }
        var home =  Environment.GetEnvironmentVariable("HOME");
        if (home == null)
        {
            return null;
        }
        List<string> paths = [home];
        paths.AddRange(fallbackPathComponents);
        return Path.Combine(paths.ToArray());
    }
}
