/*
 * Sends log output to the system log through libc's openlog, syslog and closelog. The constructor
 * opens the connection once with the process ID option and the local1 facility. Each Log call maps
 * the application's log level to a syslog severity and writes the text, and Dispose closes the
 * connection.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug.Interfaces;

namespace Shared.Debug.Linux;

public class SysLog
	: ILogTarget,
		IDisposable
{
	/// <summary>
	/// The bit values of syslog.h's LOG_PERROR, LOG_CONS, LOG_PID, LOG_NDELAY and LOG_ODELAY.
	/// </summary>
	public enum SyslogOptions
	{
		Error = 0x20,
		Cons = 0x02,
		Pid = 0x01,
		Ndelay = 0x08,
		Odelay = 0x04
	}

	public enum SyslogFacility
	{
		Kernel,
		User,
		Mail,
		Daemons,
		Authorization,
		Syslog,
		Printer,
		News,
		Uucp,
		Clock,
		Authorization2,
		Ftp,
		Ntp,
		Audit,
		Alert,
		Clock2,
		Local0,
		Local1,
		Local2,
		Local3,
		Local4,
		Local5,
		Local6,
		Local7
	}

	/// <summary>
	/// Values 0 to 7 follow syslog.h's LOG_EMERG to LOG_DEBUG. syslog receives them with no
	/// facility bits, so the facility set in openlog is used.
	/// </summary>
	public enum SyslogSeverity
	{
		Emergency,
		Alert,
		Critical,
		Error,
		Warning,
		Notice,
		Informational,
		Debug
	}

	[DllImport("libc", EntryPoint = "openlog")]
	private static extern void openlog(nint ident, SyslogOptions option, SyslogFacility facility);

	[DllImport("libc", EntryPoint = "syslog")]
	private static extern void syslog(SyslogSeverity facilityPriority, string format, string arg0);

	[DllImport("libc", EntryPoint = "closelog")]
	private static extern void closelog();

	public SysLog(string identifier = "evsatix-sdp")
	{
		// The allocated string is kept, since openlog stores the pointer rather than copying the
		// text.
		nint ident = Marshal.StringToHGlobalAnsi(identifier);
		// syslog.h's facility values are these codes shifted left by three (LOG_LOCAL1 is 17 << 3).
		openlog(ident, SyslogOptions.Pid, (SyslogFacility)((int)SyslogFacility.Local1 << 3));
	}

	public void Dispose()
	{
		closelog();
	}

	public void Log(DateTime time, Debug.LogLevel level, string output)
	{
		LogToSys(time, level, output);
	}

	public void LogToSys(DateTime time, Debug.LogLevel level, string output)
	{
		SyslogSeverity facilityPriority = ConvertLogLevel(level);
		// Passing output as the argument of a fixed %s format keeps any percent signs in it from
		// being read as format directives.
		syslog(facilityPriority, "%s", output);
	}

	/// <summary>
	/// Levels not listed fall through to Debug, the lowest severity.
	/// </summary>
	private SyslogSeverity ConvertLogLevel(Debug.LogLevel level)
	{
		return level switch
		{
			Debug.LogLevel.Info => SyslogSeverity.Informational, 
			Debug.LogLevel.Verbose => SyslogSeverity.Debug, 
			Debug.LogLevel.Error => SyslogSeverity.Error, 
			Debug.LogLevel.Exception => SyslogSeverity.Critical, 
			Debug.LogLevel.Warn => SyslogSeverity.Warning, 
			_ => SyslogSeverity.Debug, 
		};
	}
}
