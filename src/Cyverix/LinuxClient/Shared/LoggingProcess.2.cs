/*
 * Process subclass carrying a settable Stdout string alongside the inherited members.
 */
using System.Diagnostics;

namespace Cyverix.LinuxClient.Shared;

public class LoggingProcess : Process
{
    public LoggingProcess()
    {
    }

    public string? Stdout { get; set; }
}
