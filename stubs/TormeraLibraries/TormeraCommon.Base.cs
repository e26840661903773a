// Stand-in for the maker's library TormeraCommon.Base: registry rights and the browser.
// Only the members that SoltaTix calls.
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using RSLogger;

namespace TormeraCommon.Base
{
	public static class RSRegistryKeyFixer
	{
		// opens or makes HKLM\<subKey> and grants Everyone full control of it
		public static void applyWriteAccessForEveryoneinHklm(String subKey, IRSLogger logger)
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					RegistrySecurity security = key.GetAccessControl();
					security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), RegistryRights.FullControl,
						InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
					key.SetAccessControl(security);
				}
			}
			catch (Exception ex)
			{
				logger.Error("Cannot grant Everyone write access to HKLM\\" + subKey + " (ex=" + ex.Message + ")");
			}
		}
	}

	public static class BrowserHelper
	{
		// opens the address in the default browser; a failure is thrown only when throwOnError is set
		public static void openUrl(String url, bool throwOnError)
		{
			try
			{
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
			}
			catch (Exception)
			{
				if (throwOnError)
					throw;
			}
		}
	}
}
