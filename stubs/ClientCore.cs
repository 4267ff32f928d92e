// Stand-in for the SDP client core's settings, credentials and message types (Shared.Client.*).
// The real core signs in to a controller; this one carries only the members the Linux client calls.
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client
{
	/// <summary>
	/// ConnectionTimeout is in seconds, the others in milliseconds.
	/// </summary>
	public class TimeoutSettings(int connectionTimeout, int reconnectDelay, int requestTimeout, int runScriptTimeout, int pingInterval, int deviceClaimsUpdateInterval)
	{
		public static TimeoutSettings DefaultTimeouts { get; } = new(25, 10, 100, 12000, 5000, 300000);

		public int ConnectionTimeout { get; } = connectionTimeout;
		public int ReconnectDelay { get; } = reconnectDelay;
		public int RequestTimeout { get; } = requestTimeout;
		public int RunScriptTimeout { get; } = runScriptTimeout;
		public int PingInterval { get; } = pingInterval;
		public int DeviceClaimsUpdateInterval { get; } = deviceClaimsUpdateInterval;
	}
}

namespace Shared.Client.Tokens
{
	public class Credentials(string username, string password)
	{
		public string Username { get; } = username;
		public string Password { get; } = password;
	}

	public class SecureCertificate
	{
		public string Name { get; set; }
		public string Id { get; set; }
	}
}

namespace Shared.Client.App.Interfaces
{
	public interface ISettingsManager
	{
		Uri ControllerUrl { get; set; }
		string ScriptsPath { get; }
		TimeoutSettings TimeoutSettings { get; }
	}

	/// <summary>
	/// A settings manager that holds the credentials itself, as the headless config file does.
	/// </summary>
	public interface IConfiguratorManager
	{
		Credentials GetCredentials();
		SecureCertificate GetAuthenticationCert();
	}

	public interface ISecureStorage
	{
		Credentials FetchCredentials();
		List<SecureCertificate> FetchAuthenticationCertificates();
	}
}

namespace Shared.Client.Resources
{
	public static class DisplayMessages
	{
		public const string CertificateCancelled = "The certificate operation was cancelled.";
		public const string CertificatePinNotValid = "The PIN is not valid.";
		public const string CertificateGeneralError = "The certificate could not be used.";
	}
}
