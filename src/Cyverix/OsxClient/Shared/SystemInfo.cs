/*
 * Supplies the macOS device, OS and security facts the client reports as device claims. The values
 * come from the IOPlatformUUID property in the IOKit registry, the sw_vers and defaults
 * command-line tools, the CoreGraphics event source, .NET environment and culture data, and
 * sysctlbyname. OsInformation and DeviceInfo build new objects on every read, so each access
 * repeats the lookups. OsInformation also reads DeviceInfo just for the machine name.
 * GetOSVersionWithoutBuildNo is static, so AslLog can use it to choose its log path.
 */
using Foundation;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility;
using Shared.Utility.Version;

namespace Cyverix.OsxClient.Shared
{
    public class SystemInfo : ISystemInformationProvider
    {
        [DllImport(iokit, EntryPoint = "IOServiceGetMatchingService")]
        static extern uint IOServiceGetMatchingService(uint masterPort, nint matching);

        [DllImport(iokit, EntryPoint = "IOServiceMatching")]
        static extern nint IOServiceMatching(string s);

        [DllImport(iokit, EntryPoint = "IORegistryEntryCreateCFProperty")]
        static extern nint IORegistryEntryCreateCFProperty(uint entry, nint key, nint allocator, uint options);

        [DllImport(iokit, EntryPoint = "IOObjectRelease")]
        static extern int IOObjectRelease (uint o);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        static extern void CFRelease (nint cf);

        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "sysctlbyname")]
        internal static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] string property,
                                                          nint output, nint oldLen, nint newp, uint newlen);

        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "sysctl")]
        internal static extern int sysctl([MarshalAs(UnmanagedType.LPArray)] int[] name, uint namelen,
                                          out uint oldp, ref int oldlenp, nint newp, uint newlen);

        private const string iokit = "/System/Library/Frameworks/IOKit.framework/IOKit";

        /// <summary>
        /// All bits set, the CoreGraphics value meaning any input event; unchecked lets the
        /// negative number be cast to the enum.
        /// </summary>
        private const CoreGraphics.CGEventType AnyInputEventType = unchecked((CoreGraphics.CGEventType) (-1));

        public Os OsInformation
        {
            get
            {
                // Any 64-bit OS is labelled "x64", whatever the processor.
                var is64Bit = Environment.Is64BitOperatingSystem;
                return new Os(
                    ReadableOSName(),
                    "osx",
                    GetOSVersion(),
                    "desktop",
                    is64Bit ? "x64" : "x86",
                    DeviceInfo.MachineName
                );
            }
        }
        
        public DeviceInfo DeviceInfo
        {
            get
            {
                // DeviceId is the IOPlatformUUID read by GetSerialNumber, or an empty string if
                // that lookup fails.
                return new DeviceInfo
                {
                    DeviceId = GetSerialNumber(),
                    MachineName = Environment.MachineName,
                    Platform = "desktop.macos.all"
                };
            }
        }

        public bool IsAdmin()
        {
            // Returns true without checking the current user's rights.
            return true;
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public string GetLocale()
        {
            // InstalledUICulture is the culture the OS was installed with, not the user's current
            // one; e.g. "en-US" becomes "en-us".
            return System.Globalization.CultureInfo.InstalledUICulture.Name.ToLower();
        }

        /// <summary>
        /// Global state "1" (on) and "2" (block all incoming connections) count as enabled; "0",
        /// any other output or a failed read gives false.
        /// </summary>
        public bool IsFirewallEnabled()
        {
            var result = ConsoleExecutor.Execute("defaults", "read /Library/Preferences/com.apple.alf globalstate");
            if (result != "1" && result != "2") {
                return false;
            }
            return true;
        }

        public int SystemIdleTime {
            get {
                // Seconds since the last input event in the combined session, cut toward zero to a
                // whole number; e.g. 125.9 becomes 125.
                return (int) CoreGraphics.CGEventSource.GetSecondsSinceLastEventType (
                    CoreGraphics.CGEventSourceStateID.CombinedSession, 
                    AnyInputEventType);
            }
        }

        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

        public ComparableDictionary GetCustomSystemInformation()
        {
            return new ComparableDictionary(new Dictionary<string, object>());
        }

        private static string GetSerialNumber()
        {
            string serialnumber = string.Empty;
            // Port 0 selects the default IOKit port, and IOServiceGetMatchingService consumes the
            // matching dictionary, so it isn't released here.
            uint platformExpert = IOServiceGetMatchingService(0, IOServiceMatching("IOPlatformExpertDevice"));

            // 0 means no matching service, leaving the empty string as the result.
            if (platformExpert != 0)
            {
                NSString key = (NSString) "IOPlatformUUID";
                nint serialNumberAsCFString = IORegistryEntryCreateCFProperty (platformExpert, key.Handle, IntPtr.Zero, 0);
                if (serialNumberAsCFString != IntPtr.Zero) {
                    serialnumber = NSString.FromHandle(serialNumberAsCFString);
                    // The Create call hands over ownership of the property.
                    CFRelease(serialNumberAsCFString);
                }
                // The service object is released whether or not the property read succeeded.
                IOObjectRelease(platformExpert);
            }
            return serialnumber;
        }

        private static string GetSystemProperty(string property)
        {
            // Two-call sysctl pattern: the first call, with no output buffer, writes the needed
            // size, including the string's trailing NUL, to lengthPtr. The second call fills a
            // buffer of that size; e.g. "Darwin" for kern.ostype needs 7 bytes.
            nint lengthPtr = Marshal.AllocHGlobal(4);
            sysctlbyname(property, IntPtr.Zero, lengthPtr, IntPtr.Zero, 0);
            nint strPtr = Marshal.AllocHGlobal(Marshal.ReadInt32(lengthPtr));

            sysctlbyname(property, strPtr, lengthPtr, IntPtr.Zero, 0);
            return Marshal.PtrToStringAnsi(strPtr);
        }

        private static string GetOSType()
        {
            return GetSystemProperty("kern.ostype");
        }

        public static string GetOSVersionWithoutBuildNo()
        {
            return ConsoleExecutor.Execute("sw_vers", "-productVersion");
        }

        public static string GetOSVersion()
        {
            var version = GetOSVersionWithoutBuildNo();
            var buildNumber = ConsoleExecutor.Execute("sw_vers", "-buildVersion");
            return $"{version}.{buildNumber}";
        }

        private static string GetHardwareModel()
        {
            return GetSystemProperty("hw.model");
        }

        private static string ReadableOSName()
        {
            // E.g. "10.14.6" fails the 10.15 test and gives "macOS Mojave"; "11.2" gives "macOS
            // 11.2", read again from sw_vers; "10.7.5" gives "OS X Unsupported".
            var version = new Version(GetOSVersionWithoutBuildNo());

            // 10.15 and later are named by their number rather than a release name; 10.14.x
            // point releases are still Mojave.
            if (version >= new Version("10.15"))
            {
                return $"macOS {GetOSVersionWithoutBuildNo()}";
            }
            if (version >= new Version("10.14"))
            {
                return "macOS Mojave";
            }
            if (version >= new Version("10.13"))
            {
                return "macOS High Sierra";
            }
            if (version >= new Version("10.12"))
            {
                return "macOS Sierra";
            }
            if (version >= new Version("10.11"))
            {
                return "OS X El Capitan";
            }
            if (version >= new Version("10.10"))
            {
                return "OS X Yosemite";
            }
            if (version >= new Version("10.9"))
            {
                return "OS X Mavericks";
            }
            return version >= new Version("10.8") ? "OS X Mountain Lion" : "OS X Unsupported";
        }
    }
}
