/*
 * Deletes a file only when it exists, so a missing path is ignored.
 */
using System.IO;

namespace Shared.Utility;

public static class Filesystem
{
	public static void RemoveFileIfExists(string path)
	{
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}
}
