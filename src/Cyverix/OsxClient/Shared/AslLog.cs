/*
 * Writes client log lines to the macOS system log. The constructor reads the OS version once. From
 * 10.12 on, Log passes each line to unified_log in the separately loaded native log library.
 * Before that, the constructor opens an Apple System Log client with NoDelay and builds one
 * message template with ReadUID set to "-1", and Log reuses that handle and template for every
 * entry. Log holds a lock on the instance, so calls from several threads are written one at a
 * time.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Debug.Interfaces;

namespace Cyverix.OsxClient.Shared
{
    public class AslLog : ILogTarget
    {
        [DllImport(SystemLibrary)]
        private static extern int asl_log (IntPtr handle, IntPtr msgHandle, int level, string format, string message);
        [DllImport(SystemLibrary)]
        private static extern int asl_log_message (int level, string format);
        [DllImport(SystemLibrary)]
        private static extern IntPtr asl_open (string ident, string facility, Option options);
        [DllImport(SystemLibrary)]
        private static extern IntPtr asl_new (uint type);
        [DllImport(SystemLibrary)]
        private static extern int asl_set (IntPtr handle, string key, string value);
        [DllImport(CustomLogLibrary, EntryPoint="unified_log")]
        private static extern void unified_log (int level, string message);

        private const string SystemLibrary = "/usr/lib/system/libsystem_asl.dylib";
        private const string CustomLogLibrary = "eldemex_apple_log";

        private const string APP_NAME = "client_daemon";
        private const string APP_IDENTIFIER = "com.eldemex.evsatix.sdp";
        private const string ASL_KEY_READ_UID = "ReadUID";
        private const string ASL_KEY_MESSAGE = "Message";
        private const string ASL_KEY_SENDER = "Sender";
        private const string ASL_KEY_TIME = "Time";

        [Flags]
        public enum Option
        {
            Stderr = 1 << 0,
            NoDelay = 1 << 1,
            NoRemote = 1 << 2
        }

        public enum Level
        {
            ASL_LEVEL_EMERG = 0,
            ASL_LEVEL_ALERT = 1,
            ASL_LEVEL_CRIT = 2,
            ASL_LEVEL_ERR = 3,
            ASL_LEVEL_WARNING = 4,
            ASL_LEVEL_NOTICE = 5,
            ASL_LEVEL_INFO = 6,
            ASL_LEVEL_DEBUG = 7
        }

        public enum MessageOption
        {
            ASL_TYPE_MSG = 0,
            ASL_TYPE_QUERY = 1
        }

        public enum QueryOption
        {
            ASL_QUERY_OP_EQUAL = 1,
        }

        /// <summary>
        /// Set only on the ASL path; on 10.12 and later both handles stay IntPtr.Zero and are never
        /// used.
        /// </summary>
        private readonly IntPtr _handle;
        private readonly IntPtr _message;
        private readonly bool useUniversalLog;

        public AslLog()
        {
          
            // The version text must have at least major and minor parts for Version to parse it;
            // e.g. "10.11.6" gives false below and selects ASL, while "10.15.7" gives true.
            var osVersion = new Version(SystemInfo.GetOSVersionWithoutBuildNo());
            useUniversalLog = osVersion >= new Version("10.12");
            if (!useUniversalLog)
            {
                _handle = asl_open(APP_NAME, APP_IDENTIFIER, Option.NoDelay);
                _message = asl_new((uint)MessageOption.ASL_TYPE_MSG);
                asl_set(_message, ASL_KEY_READ_UID, "-1");
            }
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            lock (this)
            {
               if (!useUniversalLog)
               {
                 // The message goes in as the argument of a fixed "%s" format, so a % in it is kept
                 // as text; every ASL entry is logged at notice level whatever the level given.
                 asl_log(_handle, _message, (int)Level.ASL_LEVEL_NOTICE, "%s", output);
               }
               else 
               {
                 // The LogLevel's numeric value is passed through unchanged, so the native side
                 // gets whatever integer the enum member holds, unlike the ASL path.
                 unified_log((int)level, output);
               }
            }
        }
    }
}
