using System;
using System.Collections.Generic;
using System.IO;
using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// Hands each line to every target it holds; disposing it disposes them.
/// </summary>
public class CompositeLogger(params ILogTarget[] targets) : ILogTarget, IDisposable
{
	private readonly List<ILogTarget> _targets = new(targets);

	public void Add(ILogTarget target)
	{
		lock (_targets)
		{
			_targets.Add(target);
		}
	}

	public void Log(DateTime time, LogLevel level, string output)
	{
		lock (_targets)
		{
			foreach (var target in _targets)
			{
				target.Log(time, level, output);
			}
		}
	}

	public void Dispose()
	{
		lock (_targets)
		{
			foreach (var target in _targets)
			{
				(target as IDisposable)?.Dispose();
			}
			_targets.Clear();
		}
	}

	internal static string Format(DateTime time, LogLevel level, string output, bool timestamps) =>
		(timestamps ? $"{time:yyyy-MM-dd HH:mm:ss.fff} " : "") + $"[{level}] {output}";
}

/// <summary>
/// Appends lines to directory/name.log, creating the directory when it is missing.
/// </summary>
public class FileLog : ILogTarget
{
	private readonly string _path;

	public FileLog(string directory, string name)
	{
		Directory.CreateDirectory(directory);
		_path = Path.Combine(directory, name + ".log");
	}

	public void Log(DateTime time, LogLevel level, string output)
	{
		lock (this)
		{
			File.AppendAllText(_path, CompositeLogger.Format(time, level, output, true) + Environment.NewLine);
		}
	}
}

/// <summary>
/// Writes lines to standard output, or to standard error when asked.
/// </summary>
public class ConsoleLog(bool timestamps, bool toStandardError = false) : ILogTarget
{
	public void Log(DateTime time, LogLevel level, string output)
	{
		(toStandardError ? Console.Error : Console.Out).WriteLine(CompositeLogger.Format(time, level, output, timestamps));
	}
}
