/*
 * Base of the macOS apps: subclasses set up logging and run, reading settings from
 * _settingsManager.
 */
using Cyverix.OsxClient.Shared;

namespace Cyverix.OsxClient.Application
{
    public abstract class MacOSApplication
    {
        protected DefaultsManager _settingsManager = new DefaultsManager();

        public abstract void SetupLog();
        public abstract int Run();
    }
}
