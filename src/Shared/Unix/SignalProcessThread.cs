/*
 * Starts a background thread that blocks until SIGHUP arrives, then logs it and asks the supplied
 * configurator to reload the configuration from file, repeating for each later signal.
 */
using System.Threading;
using Shared.Debug;
using Cyverix.LinuxClient.Shared;
using Mono.Unix;
using Mono.Unix.Native;

namespace Shared.Unix
{
    public static class SignalProcessThread
    {
        public static void StartSignalProcessThread(FileConfigurator fileConfigurator)
        {
            UnixSignal[] signals =
            {
                new UnixSignal(Signum.SIGHUP)
            };

            var signalProcessThread = new Thread(delegate ()
            {
                for (;;)
                {
                    // A timeout of -1 waits with no time limit, and the returned index picks which
                    // entry of the signals array fired.
                    var signalId = UnixSignal.WaitAny(signals, -1);
                    var signal = signals[signalId];
                    Log.Info($"Received {signal.Signum} signal.");
                    if (signal.Signum == Signum.SIGHUP)
                    {
                        Log.Info($"Reloading configuration from file.");
                        fileConfigurator.Reload();
                    }
                }
            });

            // Being a background thread keeps this endless loop from holding the process open when
            // it exits.
            signalProcessThread.IsBackground = true;
            signalProcessThread.Start();
        }
    }
}
