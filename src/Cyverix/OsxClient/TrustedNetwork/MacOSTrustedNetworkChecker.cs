/*
 * Decides whether the machine is on a trusted network by looking for a given DNS domain name among
 * the active network services, read from SystemConfiguration and CoreFoundation through P/Invoke.
 * GetAllNetworkServices lists the enabled services that have a device from the stored preferences.
 * It then reads each one's link state and DNS domain name from the dynamic store. IsDnsSuffixSet
 * scans the active ones for an exact match, and any exception is logged, as a warning for a new
 * message or at debug level for a repeat, and answered with false.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.TrustedNetwork;
using CoreFoundation;
using System.Collections.Generic;

namespace Cyverix.OsxClient.TrustedNetwork
{
    /// <summary>
    /// Plain record built by GetAllNetworkServices for one service; IsActive stays false and
    /// DnsSuffix stays null when the dynamic store has no value for them.
    /// </summary>
    class ServiceNetworkAdapter
    {
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string DeviceName { get; set; }
        public string Id { get; set; }
        public string DnsSuffix { get; set; }
    }

    public class MacOSTrustedNetworkChecker : ITrustedNetworkChecker
    {
        /// <summary>
        /// Last warning text, shared by all instances because it is static; an identical error
        /// afterwards is logged at debug level, while a different one replaces it and warns again.
        /// </summary>
        static string _loggedErrorMessage;

        /// <summary>
        /// Absolute framework paths used as the library names of the imports below.
        /// </summary>
        const string SystemConfiguration = "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";
        const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        /// <summary>
        /// Functions with Copy or Create in their name hand back a reference the caller owns and
        /// must release with CFRelease; Get functions return references owned by their container,
        /// which are not released here.
        /// </summary>
        [DllImport(SystemConfiguration, EntryPoint = "SCNetworkServiceCopyAll")]
        private static extern IntPtr SCNetworkServiceCopyAll(IntPtr prefsPtr);

        [DllImport(SystemConfiguration, EntryPoint = "SCNetworkServiceGetName")]
        private static extern IntPtr SCNetworkServiceGetName(IntPtr netServicePtr);

        [DllImport(SystemConfiguration, EntryPoint = "SCNetworkServiceGetServiceID")]
        private static extern IntPtr SCNetworkServiceGetServiceID(IntPtr netServicePtr);

        /// <summary>
        /// Returns a C Boolean widened to int; nonzero means enabled.
        /// </summary>
        [DllImport(SystemConfiguration, EntryPoint = "SCNetworkServiceGetEnabled")]
        private static extern int SCNetworkServiceGetEnabled(IntPtr netServicePtr);

        [DllImport(SystemConfiguration, EntryPoint = "SCNetworkServiceGetInterface")]
        private static extern IntPtr SCNetworkServiceGetInterface(IntPtr netServicePtr);

        [DllImport(SystemConfiguration, EntryPoint = "SCNetworkInterfaceGetBSDName")]
        private static extern IntPtr SCNetworkInterfaceGetBSDName(IntPtr netInterfacePtr);

        [DllImport(SystemConfiguration, EntryPoint = "SCPreferencesCreate")]
        private static extern IntPtr SCPreferencesCreate(IntPtr allocatorPtr, IntPtr namePtr, IntPtr prefsPtr);

        [DllImport(SystemConfiguration, EntryPoint = "SCDynamicStoreCreate")]
        private static extern IntPtr SCDynamicStoreCreate(IntPtr allocatorPtr, IntPtr namePtr, IntPtr calloutPtr, IntPtr calloutCtxPtr);

        [DllImport(SystemConfiguration, EntryPoint = "SCDynamicStoreCopyValue")]
        private static extern IntPtr SCDynamicStoreCopyValue(IntPtr dynStoreRefPtr, IntPtr keyPtr);

        [DllImport(CoreFoundation, EntryPoint = "CFArrayGetCount")]
        private static extern int CFArrayGetCount(IntPtr arrayPtr);

        [DllImport(CoreFoundation, EntryPoint = "CFArrayGetValueAtIndex")]
        private static extern IntPtr CFArrayGetValueAtIndex(IntPtr arrayPtr, int index);

        [DllImport(CoreFoundation, EntryPoint = "CFDictionaryGetCount")]
        private static extern int CFDictionaryGetCount(IntPtr dictPtr);

        [DllImport(CoreFoundation, EntryPoint = "CFDictionaryContainsKey")]
        private static extern int CFDictionaryContainsKey(IntPtr dictPtr, IntPtr keyPtr);

        [DllImport(CoreFoundation, EntryPoint = "CFDictionaryGetValue")]
        private static extern IntPtr CFDictionaryGetValue(IntPtr dictPtr, IntPtr keyPtr);

        [DllImport(CoreFoundation, EntryPoint = "CFBooleanGetValue")]
        private static extern int CFBooleanGetValue(IntPtr booleanPtr);

        [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr objRefPtr);

        /// <summary>
        /// Returns true on the first active service whose DNS domain name equals dnsSuffix exactly
        /// and case-sensitively, so corp.example does not match Corp.example. A null or empty
        /// suffix returns false without querying the system; logWhatYouFind only picks Info or
        /// Debug for the match message.
        /// </summary>
        public bool IsDnsSuffixSet(string dnsSuffix, bool logWhatYouFind)
        {
            if (string.IsNullOrEmpty(dnsSuffix))
            {
                return false;
            }

            try
            {
                var serviceNetworkAdapters = GetAllNetworkServices();

                Log.Debug($"Found {serviceNetworkAdapters.Count} adapters.");
                // Inactive services are skipped, and a service with no domain name has a null
                // DnsSuffix, which Equals never matches.
                foreach (ServiceNetworkAdapter serviceNetworkAdapter in serviceNetworkAdapters.FindAll((ServiceNetworkAdapter adpt) => adpt.IsActive))
                {
                    Log.Debug(serviceNetworkAdapter.Name + ": " + serviceNetworkAdapter.DnsSuffix);
                    if (dnsSuffix.Equals(serviceNetworkAdapter.DnsSuffix))
                    {
                        string logMessage = "Trusted Network Check: DNS Suffix '" + dnsSuffix + "' was found on NetworkService '" + serviceNetworkAdapter.Name + "'.";

                        if (logWhatYouFind)
                            Log.Info(logMessage);
                        else
                            Log.Debug(logMessage);

                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                string logMessage = "Error when trying to check if DnsSuffix " + dnsSuffix + " is set to verify if running in a trusted network. " + ex.Message;
                // Example: the same failure on every check warns once, then logs at debug level
                // until a different message appears.
                if (logMessage != _loggedErrorMessage)
                {
                    _loggedErrorMessage = logMessage;
                    Log.Warn(logMessage);
                }
                else
                    Log.Debug(logMessage);
            }

            // Reached only after an exception, which counts as not being on a trusted network.
            return false;
        }

        /// <summary>
        /// Returns the enabled services that have a device, with their name, id, BSD device name,
        /// link state and DNS domain name. Returns an empty list when the preferences or the
        /// dynamic store cannot be created.
        /// </summary>
        private List<ServiceNetworkAdapter> GetAllNetworkServices()
        {
            var serviceNetworkAdapterList = new List<ServiceNetworkAdapter>();

            // The same name identifies both the preferences session and the dynamic store session
            // below.
            CFString appName = "EvsaTix SDP Service";

            // the user prefs 
            IntPtr prefsPtr = SCPreferencesCreate(IntPtr.Zero, appName.Handle, IntPtr.Zero);

            // the network configurations
            IntPtr dynStorePtr = SCDynamicStoreCreate(IntPtr.Zero, appName.Handle, IntPtr.Zero, IntPtr.Zero);

            // Both handles are needed, the preferences to list services and the dynamic store to
            // read live state.
            if (prefsPtr != IntPtr.Zero && dynStorePtr != IntPtr.Zero)
            {
                // CopyAll returns services activated and also with no interface (say vpn not active)
                // the normal dict query will not return services with no interface
                IntPtr arrayPtr = SCNetworkServiceCopyAll(prefsPtr);

                // A null array means no services could be copied, and the result stays empty.
                if (arrayPtr != IntPtr.Zero)
                {
                    int serviceCount;

                    // With zero services the loop is skipped, yet the array is still released
                    // below.
                    if ((serviceCount = CFArrayGetCount(arrayPtr)) > 0)
                    {
                        for (var x = 0; x < serviceCount; x++)
                        {
                            // Get the service at position x. 
                            // No need to release get functions only create, copy and retain
                            // http://developer.apple.com/library/mac/#documentation/CoreFoundation/Conceptual/CFMemoryMgmt/Concepts/Ownership.html
                            IntPtr netServicePtr = CFArrayGetValueAtIndex(arrayPtr, x);

                            // A service with no interface, such as an inactive VPN, has no device
                            // name and cannot be active.
                            IntPtr deviceNamePtr = SCNetworkInterfaceGetBSDName(SCNetworkServiceGetInterface(netServicePtr));

                            // Disabled services and those without a device are left out entirely,
                            // so they never reach the DNS suffix check.
                            if (SCNetworkServiceGetEnabled(netServicePtr) != 0 && deviceNamePtr != IntPtr.Zero)
                            {
                                var netServiceNetAdapter = new ServiceNetworkAdapter();

                                // These references come from Get functions, so they are wrapped
                                // here but not released.
                                CFString name = new CFString(SCNetworkServiceGetName(netServicePtr));
                                CFString netServiceId = new CFString(SCNetworkServiceGetServiceID(netServicePtr));
                                CFString deviceName = new CFString(deviceNamePtr);

                                // CFString values convert to .NET strings on assignment.
                                netServiceNetAdapter.Name = name;
                                netServiceNetAdapter.DeviceName = deviceName;
                                netServiceNetAdapter.Id = netServiceId;

                                // check if the interface link is active
                                CFString statePath = (CFString)$"State:/Network/Interface/{deviceName}/Link";

                                // Example: device en0 gives the key
                                // State:/Network/Interface/en0/Link; the copied dictionary is
                                // owned here and released after reading.
                                IntPtr deviceConfig = SCDynamicStoreCopyValue(dynStorePtr, statePath.Handle);

                                if (deviceConfig != IntPtr.Zero)
                                {
                                    // A missing dictionary, an empty one or one without Active
                                    // leaves IsActive false.
                                    if (CFDictionaryGetCount(deviceConfig) > 0)
                                    {
                                        CFString activeKey = (CFString)"Active";
                                        IntPtr activePtr = CFDictionaryGetValue(deviceConfig, activeKey.Handle);

                                        if (activePtr != IntPtr.Zero)
                                        {
                                            var result = CFBooleanGetValue(activePtr);
                                            // CFBooleanGetValue returns nonzero for true.
                                            netServiceNetAdapter.IsActive = Convert.ToBoolean(result);
                                        }
                                    }

                                    CFRelease(deviceConfig);
                                }

                                // The DNS state is keyed by the service ID, not by the device name
                                // used for the link state.
                                CFString dnsServerState = (CFString)$"State:/Network/Service/{netServiceId}/DNS";

                                IntPtr dnsConfigPtr = SCDynamicStoreCopyValue(dynStorePtr, dnsServerState.Handle);

                                if (dnsConfigPtr != IntPtr.Zero)
                                {
                                    if (CFDictionaryGetCount(dnsConfigPtr) > 0)
                                    {
                                        CFString domainNameKey = (CFString)"DomainName";
                                        IntPtr domainNamePtr = CFDictionaryGetValue(dnsConfigPtr, domainNameKey.Handle);

                                        if (domainNamePtr != IntPtr.Zero)
                                        {
                                            CFString domainName = new CFString(domainNamePtr);
                                            // Only DomainName is read from the DNS state; other
                                            // keys are ignored.
                                            netServiceNetAdapter.DnsSuffix = domainName;
                                        }
                                    }

                                    CFRelease(dnsConfigPtr);
                                }

                                // Inactive services are still added; IsDnsSuffixSet filters them
                                // out by IsActive.
                                serviceNetworkAdapterList.Add(netServiceNetAdapter);
                            }
                        }
                    }

                    // Released inside the null check, so only a copied array is released.
                    CFRelease(arrayPtr);
                }
            }

            // Each handle that was created is released, even when the other one was not.
            if (prefsPtr != IntPtr.Zero)
                CFRelease(prefsPtr);
            if (dynStorePtr != IntPtr.Zero)
                CFRelease(dynStorePtr);
            // Callers get an empty list when either handle could not be created or no service
            // qualifies.
            return serviceNetworkAdapterList;
        }
    }
}
