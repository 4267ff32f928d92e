using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility;

public static class ProcessExecution
{
	/// <summary>
	/// Runs fileName with arguments and returns what it printed, or null when it does not finish
	/// within timeoutMilliseconds (it is then killed).
	/// </summary>
	public static string RunProcessAndGetOutput(string fileName, string arguments, string workingDirectory, int timeoutMilliseconds, bool trimOutput)
	{
		var startInfo = new ProcessStartInfo(fileName, arguments ?? "")
		{
			RedirectStandardOutput = true,
			UseShellExecute = false,
			WorkingDirectory = workingDirectory ?? ""
		};
		using var process = Process.Start(startInfo);
		var output = process.StandardOutput.ReadToEndAsync();
		if (!process.WaitForExit(timeoutMilliseconds))
		{
			Log.Warn($"'{fileName}' did not finish within {timeoutMilliseconds} ms.");
			process.Kill(true);
			return null;
		}
		return trimOutput ? output.Result.Trim() : output.Result;
	}
}
