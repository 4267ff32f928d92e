using System;
using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// Levels from the most verbose to the most severe; Fatal lines are logged as Exception.
/// </summary>
public enum LogLevel
{
	Verbose,
	Debug,
	Info,
	Warn,
	Error,
	Exception
}

/// <summary>
/// The program's one log: lines below Level are dropped, the rest go to Logger.
/// </summary>
public static class Log
{
	public static ILogTarget Logger { get; set; }

	public static LogLevel Level { get; set; } = LogLevel.Info;

	public static void Verbose(string message) => Write(LogLevel.Verbose, message);

	public static void Debug(string message) => Write(LogLevel.Debug, message);

	public static void Info(string message) => Write(LogLevel.Info, message);

	public static void Warn(string message) => Write(LogLevel.Warn, message);

	public static void Error(string message) => Write(LogLevel.Error, message);

	public static void Fatal(string message) => Write(LogLevel.Exception, message);

	private static void Write(LogLevel level, string message)
	{
		if (level >= Level)
		{
			Logger?.Log(DateTime.Now, level, message);
		}
	}
}
