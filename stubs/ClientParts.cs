// Stand-in for the SDP client core's device, update, shortcut and FIDO2 parts (Shared.Client.*,
// Shared.FIDO2): plain holders that let the Linux client's own subclasses run.
using System.Collections.Generic;
using System.IO;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;

namespace Shared.Client.DeviceClaims
{
	public interface ISystemInformationProvider
	{
	}
}

namespace Shared.Client.DeviceClaims.Implementations
{
	/// <summary>
	/// Stores scripts that the controller sends under the settings manager's ScriptsPath.
	/// </summary>
	public abstract class DeviceScriptHandler(ISettingsManager settingsManager, object platformTools = null)
	{
		public string StoreScript(string name, string content)
		{
			Directory.CreateDirectory(settingsManager.ScriptsPath);
			var path = Path.Combine(settingsManager.ScriptsPath, name);
			File.WriteAllText(path, content);
			SetFilePermissions(path);
			return path;
		}

		protected abstract void SetFilePermissions(string filePath);
	}

	public class DefaultOnDemandClaimProvider
	{
		public virtual ComparableList ProcessList() => new(new List<string>());
	}
}

namespace Shared.Client.Logic.Components.AutoUpdate
{
	public class FileDownloader(string downloadDestinationPath)
	{
		public string DownloadDestinationPath { get; } = downloadDestinationPath;

		protected bool UsesTemporaryDirs { get; set; }
	}

	public class VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
	{
		protected ISettingsManager SettingsManager { get; } = settingsManager;
		protected string InstallerDownloadTempPath { get; } = installerDownloadTempPath;
		protected FileDownloader FileDownloader { get; } = fileDownloader;
	}

	/// <summary>
	/// Never updates.
	/// </summary>
	public class NullVersionUpdateLogic() : VersionUpdateLogic(null, null, null);
}

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
	public interface IShortcutHandler
	{
	}

	public class BasicShortcutHandler : IShortcutHandler
	{
	}

	public class DummyShortcutHandler : IShortcutHandler
	{
	}
}

namespace Shared.FIDO2
{
	/// <summary>
	/// A USB security key: a plain stand-in, no device is driven.
	/// </summary>
	public class Fido2OverUsbCommunication
	{
	}

	public class Fido2Handler(Fido2OverUsbCommunication communication)
	{
		public Fido2OverUsbCommunication Communication { get; } = communication;
	}
}
