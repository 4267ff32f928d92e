using System;

namespace Shared.Debug.Interfaces;

/// <summary>
/// A place log lines go to: a file, the console, syslog or several of them.
/// </summary>
public interface ILogTarget
{
	void Log(DateTime time, LogLevel level, string output);
}
