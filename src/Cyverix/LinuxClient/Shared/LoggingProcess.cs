/*
 * A Process subclass that adds a settable string property named Stdout.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Cyverix.LinuxClient.Shared;

public class LoggingProcess: Process
{
    public string Stdout { get; set; }
}
