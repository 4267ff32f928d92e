namespace Shared.Utility;

public static class ConsoleExecutor
{
	/// <summary>
	/// Runs a command and returns its trimmed output; empty when it fails to start or times out.
	/// </summary>
	public static string Execute(string command, string arguments)
	{
		try
		{
			return ProcessExecution.RunProcessAndGetOutput(command, arguments, null, 10000, true) ?? "";
		}
		catch (System.ComponentModel.Win32Exception)
		{
			return "";
		}
	}
}
