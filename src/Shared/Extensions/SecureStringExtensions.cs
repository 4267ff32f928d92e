/*
 * Copies a SecureString into an ordinary string through unmanaged memory, which is zeroed and
 * freed even if the copy throws.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace Shared.Extensions;

public static class SecureStringExtensions
{
	public static string ToSystemString(this SecureString value)
	{
		var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
		try
		{
			return Marshal.PtrToStringUni(pointer);
		}
		finally
		{
			Marshal.ZeroFreeGlobalAllocUnicode(pointer);
		}
	}
}
