using System;
using System.IO;

namespace Cyverix.LinuxClient.Resources
{
    public static class Constants
    {
        public const int UiPort = 29000;
        /// <summary>
        /// HOME may be unset, as under some service managers; the user's home from the password
        /// database stands in then, so the Path.Combine fallbacks below have a folder.
        /// </summary>
        public static string HomeDir = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Standard XDG variable for our configuration files (i.e. /home/grandma/.config)
        /// </summary>
        public static string ConfigDir = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? Path.Combine(HomeDir, ".config");
        public static string DataDir = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Path.Combine(HomeDir, ".local", "share");
        /// <summary>
        /// Unlike ConfigDir, this always ignores XDG_CONFIG_HOME.
        /// </summary>
        public static string ConfigDirFromHome = HomeDir + "/.config";
    }
}
