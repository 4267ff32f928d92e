/*
 * Reads and writes the macOS proxy settings of each network service by running networksetup
 * through bash, and turns those settings into PAC script text. NetworkServices supplies the
 * service names. GetOsProxyConfig queries each name through GetServiceProxyConfig and stores the
 * results in a MacOsProxyConfig keyed by name. SetOsProxyConfig writes settings back through
 * SetServiceProxyConfig. Every value placed inside a bash command passes through ShellEscape
 * first, and command failures and exceptions are logged instead of thrown, so a read can return
 * partly filled settings and a write can stop partway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Shared.Debug;
using Shared.Proxy;

namespace Cyverix.OsxClient.Proxy
{
    /// <summary>
    /// Holds one OsProxyConfig per network service name next to the base settings it inherits;
    /// GetOsProxyConfig fills only the per-service dictionary.
    /// </summary>
    public class MacOsProxyConfig : OsProxyConfig
    {
        /// <summary>
        /// Keyed by the trimmed service names from networksetup; created empty in the constructor
        /// and exposed without a setter, so callers change its entries but never replace the
        /// dictionary itself.
        /// </summary>
        private Dictionary<string, OsProxyConfig> _networkServicesProxyConfig;

        public MacOsProxyConfig() : base()
        {
            _networkServicesProxyConfig = new Dictionary<string, OsProxyConfig>();
        }

        public Dictionary<string, OsProxyConfig> NetworkServicesProxyConfig { get => _networkServicesProxyConfig; }

        /// <summary>
        /// Appends one piece per service in dictionary enumeration order, with no separator between
        /// pieces; an empty dictionary gives an empty string. A service whose PAC URL is enabled
        /// and non-empty contributes the base class's script for that URL; any other service
        /// contributes a generated FindProxyForURL function.
        /// </summary>
        public override string GetProxyAutoConfigScript()
        {
            string pacScript = "";

            foreach (var networkServiceProxyConfig in NetworkServicesProxyConfig)
            {
                if (networkServiceProxyConfig.Value.IsAutoConfigUrlEnabled && networkServiceProxyConfig.Value.AutoConfigUrl != string.Empty)
                {
                    // If Automatic PAC Script is enabled on this interface, just use that URL
                    // Backup, modify and restore settings to avoid create a new get and set methods only to PAC script URL
                    var previousAutoConfigUrl = AutoConfigUrl;
                    var previousIsAutoConfigUrlEnabled = IsAutoConfigUrlEnabled;
                    AutoConfigUrl = networkServiceProxyConfig.Value.AutoConfigUrl;
                    IsAutoConfigUrlEnabled = networkServiceProxyConfig.Value.IsAutoConfigUrlEnabled;
                    pacScript += base.GetProxyAutoConfigScript();
                    // The restore runs only if the base call returns; if it throws, this object
                    // keeps the service's URL and flag.
                    AutoConfigUrl = previousAutoConfigUrl;
                    IsAutoConfigUrlEnabled = previousIsAutoConfigUrlEnabled;
                }
                else
                {
                    pacScript += "function FindProxyForURL(url, host) {\n";

                    if (networkServiceProxyConfig.Value.HttpProxy.IsEnabled)
                        pacScript += "\tif(url.startsWith('http:')) {\n\t\treturn \"PROXY " + networkServiceProxyConfig.Value.HttpProxy.Server + ":" + networkServiceProxyConfig.Value.HttpProxy.Port + "\";\n\t}\n";

                    if (networkServiceProxyConfig.Value.HttpsProxy.IsEnabled)
                        pacScript += "\tif(url.startsWith('https:')) {\n\t\treturn \"PROXY " + networkServiceProxyConfig.Value.HttpsProxy.Server + ":" + networkServiceProxyConfig.Value.HttpsProxy.Port + "\";\n\t}\n";

                    if (networkServiceProxyConfig.Value.FtpProxy.IsEnabled)
                        pacScript += "\tif(url.startsWith('ftp:')) {\n\t\treturn \"PROXY " + networkServiceProxyConfig.Value.FtpProxy.Server + ":" + networkServiceProxyConfig.Value.FtpProxy.Port + "\";\n\t}\n";

                    // The SOCKS return has no condition, so when enabled it answers every URL that
                    // the scheme checks above did not match; with no proxy enabled the function
                    // body is empty.
                    if (networkServiceProxyConfig.Value.SocksProxy.IsEnabled)
                        pacScript += "\n\t\treturn \"SOCKS " + networkServiceProxyConfig.Value.SocksProxy.Server + ":" + networkServiceProxyConfig.Value.SocksProxy.Port + "\";\n";

                    pacScript += "\n}";
                }
            }

            return pacScript;
        }
    }

    /// <summary>
    /// Implements IProxyAutoConfig by shelling out to networksetup; it keeps no state between
    /// calls, so each call lists the services again.
    /// </summary>
    public class MacOSProxyAutoConfig : IProxyAutoConfig
    {
        public void SetOsProxyConfig(OsProxyConfig config)
        {
            // A null config changes nothing. A MacOsProxyConfig writes each entry to the service
            // its key names, without checking that name against the current service list; any
            // other config is written unchanged to every service the system lists now.
            if (config == null) return;

            if (config is MacOsProxyConfig macOsConfig)
            {
                foreach (var serviceConfig in macOsConfig.NetworkServicesProxyConfig)
                    SetServiceProxyConfig(serviceConfig.Key, serviceConfig.Value);
            }
            else
            {
                foreach (var service in NetworkServices())
                    SetServiceProxyConfig(service, config);
            }

        }

        public OsProxyConfig GetOsProxyConfig()
        {
            MacOsProxyConfig macOsConfig = new MacOsProxyConfig();

            // If listing fails, NetworkServices returns an empty array and the result holds an
            // empty dictionary.
            foreach (var service in NetworkServices())
                macOsConfig.NetworkServicesProxyConfig[service] = GetServiceProxyConfig(service);

            return macOsConfig;
        }

        /// <summary>
        /// Lists the enabled network service names; returns an empty array, after logging a fatal
        /// message, when the command exits non-zero or throws.
        /// </summary>
        private string[] NetworkServices()
        {
            string[] networkServices = new string[0];

            try
            {
                using Process networkServicesProc = new Process()
                {
                    StartInfo = new ProcessStartInfo("/bin/bash")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = false,
                        Arguments = "-c \"networksetup -listallnetworkservices\""
                    }
                };

                networkServicesProc.Start();
                // Output is read to the end before waiting for exit, so the child cannot block on
                // a full output pipe while this side waits.
                var netServicesResult = networkServicesProc.StandardOutput.ReadToEnd();
                networkServicesProc.WaitForExit();

                if (networkServicesProc.ExitCode != 0)
                {
                    Log.Fatal("Error when trying to get network services list available. Proxy won't be configured! " + netServicesResult);
                }
                else
                {
                    // Example: output made of a header line, Wi-Fi, *Bluetooth PAN and a trailing
                    // newline splits into four entries; the array is sized to three, only Wi-Fi
                    // passes the checks, and the final resize leaves one name.
                    string[] services = netServicesResult.Split('\n');
                    // Split always returns at least one element, so services.Length - 1 is never
                    // negative; it is the most names that can be kept once the first line is
                    // skipped.
                    if (services.Length > 0)
                    {
                        //remove first string, is the disclaimer, and the last one is a empty and we don´t need it.
                        Array.Resize(ref networkServices, (services.Length - 1));

                        var newArrayPosition = 0;
                        var arrayPositionCount = 0;
                        foreach (string serviceName in services)
                        {
                            // skip first string, is the disclaimer, and check if it's a valid service name
                            // "*" indicated is inside the services name, it means it isn´t enabled
                            if ((arrayPositionCount > 0) && (serviceName.IndexOf('*') == -1) && (serviceName.Trim().Length > 0))
                            {
                                networkServices[newArrayPosition] = serviceName.Trim();
                                newArrayPosition++;
                            }
                            arrayPositionCount++;
                        }
                        //resize the array with the value that are the valid serviceNames only
                        Array.Resize(ref networkServices, newArrayPosition);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Error when trying to get network services list available. Proxy won't be configured! " + ex.Message);
            }
            return networkServices;
        }

        /// <summary>
        /// Runs six get commands in a fixed order on one reused Process, changing only its
        /// Arguments: auto discovery, PAC URL, web, secure web, FTP and SOCKS. A command that exits
        /// non-zero logs a warning and leaves its part as new OsProxyConfig set it; an exception
        /// skips all later commands and returns what was read so far.
        /// </summary>
        private OsProxyConfig GetServiceProxyConfig(string service)
        {
            OsProxyConfig config = new OsProxyConfig();
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo("/bin/bash")
                { 
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = false 
                };

                using Process networkProcess = new Process()
                {
                    StartInfo = processStartInfo
                };

                // bash receives networksetup -getproxyautodiscovery followed by the service name
                // in double quotes, so a name with spaces stays one argument.
                networkProcess.StartInfo.Arguments = "-c \"networksetup -getproxyautodiscovery \\\"" + ShellEscape(service) + "\\\"\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode == 0)
                {
                    // The output is split at every colon; the flag is set only when the first part
                    // is Auto Proxy Discovery, becoming true for exactly On and false for any
                    // other second part.
                    string[] networkGetResult = networkProcess.StandardOutput.ReadToEnd().Split(':');
                    if ((networkGetResult.Length > 1) && (networkGetResult[0].Trim() == "Auto Proxy Discovery"))
                    {
                        config.IsAutoDetectSettingsEnabled = (networkGetResult[1].Trim() == "On");
                    }
                }
                else
                {
                    Log.Warn("Error when trying to get current proxy auto discovery settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                networkProcess.StartInfo.Arguments = "-c \"networksetup -getautoproxyurl \\\"" + ShellEscape(service) + "\\\"\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode == 0)
                {
                    string[] networkGetResult;

                    foreach (string line in networkProcess.StandardOutput.ReadToEnd().Split('\n'))
                    {
                        // Split at the first colon only, so a URL keeps its scheme separator.
                        networkGetResult = line.Split(':', 2);
                        if (networkGetResult.Length > 1)
                        {
                            // Any Enabled value other than exactly No counts as on, whereas
                            // ParseProxySettings needs an exact Yes; a URL of (null) is stored as
                            // an empty string.
                            if (networkGetResult[0].Trim() == "Enabled")
                                config.IsAutoConfigUrlEnabled = (networkGetResult[1].Trim() != "No");
                            else if (networkGetResult[0].Trim() == "URL")
                                config.AutoConfigUrl = (networkGetResult[1].Trim() != "(null)") ? networkGetResult[1].Trim() : "";
                        }
                    }
                }
                else
                {
                    Log.Warn("Error when trying to get current PAC script proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                networkProcess.StartInfo.Arguments = "-c \"networksetup -getwebproxy \\\"" + ShellEscape(service) + "\\\"\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode == 0)
                {
                    // ParseProxySettings turns the Enabled, Server and Port lines into one
                    // ProxyProperties, replacing the default only when the command succeeds.
                    config.HttpProxy = ParseProxySettings(networkProcess.StandardOutput.ReadToEnd());
                }
                else
                {
                    Log.Warn("Error when trying to get current HTTP proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                networkProcess.StartInfo.Arguments = "-c \"networksetup -getsecurewebproxy \\\"" + ShellEscape(service) + "\\\"\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode == 0)
                {
                    config.HttpsProxy = ParseProxySettings(networkProcess.StandardOutput.ReadToEnd());
                }
                else
                {
                    Log.Warn("Error when trying to get current HTTPS proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                networkProcess.StartInfo.Arguments = "-c \"networksetup -getftpproxy \\\"" + ShellEscape(service) + "\\\"\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode == 0)
                {
                    config.FtpProxy = ParseProxySettings(networkProcess.StandardOutput.ReadToEnd());
                }
                else
                {
                    Log.Warn("Error when trying to get current FTP proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                networkProcess.StartInfo.Arguments = "-c \"networksetup -getsocksfirewallproxy \\\"" + ShellEscape(service) + "\\\"\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode == 0)
                {
                    config.SocksProxy = ParseProxySettings(networkProcess.StandardOutput.ReadToEnd());
                }
                else
                {
                    Log.Warn("Error when trying to get current SOCKS proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

            }
            catch (Exception ex)
            {
                Log.Warn("Error when trying to get current proxy settings for network service " + service + " - " + ex.Message);
            }
            return config;
        }

        /// <summary>
        /// Writes six groups in a fixed order: auto discovery, PAC URL, HTTP, HTTPS, FTP and SOCKS,
        /// each through one bash call on a reused Process. Where a call joins a value command and a
        /// state command with semicolons, bash reports the exit status of the last one, so the
        /// logged failure reflects the state command. An exception stops the remaining groups for
        /// this service.
        /// </summary>
        private void SetServiceProxyConfig(string service, OsProxyConfig config)
        {
            try
            {
                var networkSet = "";

                ProcessStartInfo processStartInfo = new ProcessStartInfo("/bin/bash")
                {
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = false
                };

                using Process networkProcess = new Process()
                {
                    StartInfo = processStartInfo
                };

                // The networksetup state commands here are given on or off.
                networkSet = config.IsAutoDetectSettingsEnabled ? "on" : "off"; // Auto PROXY detection
                networkProcess.StartInfo.Arguments = "-c \"networksetup -setproxyautodiscovery \\\"" + ShellEscape(service) + "\\\" " + networkSet + ";\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode != 0)
                {
                    Log.Warn("Error when trying to configure proxy auto discovery settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                networkSet = config.IsAutoConfigUrlEnabled ? "on" : "off"; // Automatic PROXY configuration
                // The URL is set before the state is switched, and it is written even when the
                // flag is off; an empty AutoConfigUrl is passed as an empty quoted argument.
                networkProcess.StartInfo.Arguments = "-c \"networksetup -setautoproxyurl \\\"" + ShellEscape(service) + "\\\" \\\"" + ShellEscape(config.AutoConfigUrl) + "\\\"; networksetup -setautoproxystate \\\"" + ShellEscape(service) + "\\\" " + networkSet + ";\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode != 0)
                {
                    Log.Warn("Error when trying to configure PAC script proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                // HTTP Proxy
                networkSet = config.HttpProxy.IsEnabled ? "on" : "off";
                // Server and port are written whatever the enabled flag, then the state command
                // turns the proxy on or off; Port is a string, so it goes through the same
                // escaping as the server.
                networkProcess.StartInfo.Arguments = "-c \"networksetup -setwebproxy \\\"" + ShellEscape(service) + "\\\" \\\"" + ShellEscape(config.HttpProxy.Server) + "\\\" \\\"" + ShellEscape(config.HttpProxy.Port) + "\\\"; networksetup -setwebproxystate \\\"" + ShellEscape(service) + "\\\" " + networkSet + ";\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode != 0)
                {
                    Log.Warn("Error when trying to configure HTTP proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                //HTTPS Proxy
                networkSet = config.HttpsProxy.IsEnabled ? "on" : "off";
                networkProcess.StartInfo.Arguments = "-c \"networksetup -setsecurewebproxy \\\"" + ShellEscape(service) + "\\\" \\\"" + ShellEscape(config.HttpsProxy.Server) + "\\\" \\\"" + ShellEscape(config.HttpsProxy.Port) + "\\\"; networksetup -setsecurewebproxystate \\\"" + ShellEscape(service) + "\\\" " + networkSet + ";\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode != 0)
                {
                    Log.Warn("Error when trying to configure HTTPS proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                //FTP Proxy
                networkSet = config.FtpProxy.IsEnabled ? "on" : "off";
                networkProcess.StartInfo.Arguments = "-c \"networksetup -setftpproxy \\\"" + ShellEscape(service) + "\\\" \\\"" + ShellEscape(config.FtpProxy.Server) + "\\\" \\\"" + ShellEscape(config.FtpProxy.Port) + "\\\"; networksetup -setftpproxystate \\\"" + ShellEscape(service) + "\\\" " + networkSet + ";\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode != 0)
                {
                    Log.Warn("Error when trying to configure FTP proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }

                //SOCKS Proxy
                networkSet = config.SocksProxy.IsEnabled ? "on" : "off";
                networkProcess.StartInfo.Arguments = "-c \"networksetup -setsocksfirewallproxy \\\"" + ShellEscape(service) + "\\\" \\\"" + ShellEscape(config.SocksProxy.Server) + "\\\" \\\"" + ShellEscape(config.SocksProxy.Port) + "\\\"; networksetup -setsocksfirewallproxystate \\\"" + ShellEscape(service) + "\\\" " + networkSet + ";\"";
                networkProcess.Start();
                networkProcess.WaitForExit();

                if (networkProcess.ExitCode != 0)
                {
                    Log.Warn("Error when trying to configure SOCKS proxy settings for network service " + service + " - " + networkProcess.StandardOutput.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error when trying to configure proxy settings for network service " + service + " - " + ex.Message);
            }
        }

        // Values are escaped twice: once for the argument parser, once for bash
        private static string ShellEscape(string value)
        {
            // A null value becomes an empty string. Example: a"b becomes a\"b after the first pass
            // and a\\\"b after the second.
            return EscapeDoubleQuoted(EscapeDoubleQuoted(value ?? ""));
        }

        /// <summary>
        /// Prefixes each backslash, double quote, dollar sign and backtick with a backslash, the
        /// characters bash still treats specially inside double quotes; all other characters pass
        /// through unchanged.
        /// </summary>
        private static string EscapeDoubleQuoted(string value)
        {
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\' || c == '"' || c == '$' || c == '`')
                    escaped.Append('\\');
                escaped.Append(c);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Starts from disabled with empty server and port, then reads Key: Value lines; lines
        /// without a colon and unknown keys are skipped, and a repeated key overwrites the earlier
        /// value. Example: Enabled: Yes, Server: proxy.local and Port: 8080 give an enabled proxy
        /// at proxy.local with port 8080.
        /// </summary>
        private ProxyProperties ParseProxySettings(string proxysettings)
        {
            ProxyProperties p = new ProxyProperties("", "", false);

            foreach (string line in proxysettings.Split('\n'))
            {
                string[] parts = line.Split(':', 2);
                if (parts.Length > 1)
                {
                    var key = parts[0].Trim();
                    // The value is all after the first colon, so an IPv6 server stays whole.
                    // Enabled counts as on only for an exact "Yes".
                    var value = parts[1].Trim();

                    switch (key)
                    {
                        case "Enabled":
                            p.IsEnabled = (value == "Yes");
                            // continue moves on to the next output line, not only out of the
                            // switch.
                            continue;
                        case "Server":
                            p.Server = value;
                            continue;
                        case "Port":
                            p.Port = value;
                            continue;
                    }
                }
            }
            return p;
        }
    }
}
