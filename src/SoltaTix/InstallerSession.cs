// Stand-in for the vendor's sign-in session, which is not rebuilt here: it opens a session for
// this machine (its machine GUID) and closes it again, and logs both. Nothing signs in.
using System;
using SoltaTixManaged;

namespace SoltaTix
{
	public class InstallerSession
	{
		CiceApp iceApp;
		String machineUuid;

		public InstallerSession(CiceApp iceApp)
		{
			this.iceApp = iceApp;
		}

		public void firstLogin(bool interactive)
		{
			machineUuid = iceApp.getMachineUuid();
			ManagedData.g_localLogger.logInfo("Opened the installer session for machine '" + machineUuid + "'" + (interactive ? " (interactive)" : String.Empty));
		}

		public void CloseTormeraSessions()
		{
			if (machineUuid == null)
				return;
			ManagedData.g_localLogger.logInfo("Closed the installer session for machine '" + machineUuid + "'");
			machineUuid = null;
		}
	}
}
