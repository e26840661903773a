/*
 * Lists the outcomes an installer run can end with; Success is 0 and the other members follow in
 * declaration order, so moving a member changes its numeric value and that of every member after
 * it.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Web;

using Microsoft.Win32;

using Shapes = System.Windows.Shapes;
using System.Windows.Threading;

namespace SoltaTix
{
	public enum ExitReason
	{
		Success = 0,
		AnotherMSIInProgress,
		SameApplicationIsStillRunning,
		Canceled,

		CannotDownloadArchive,
		CannotUnpackSetupArchive,
		MSIError,
		VCRedistInstallError,
		NetCoreInstallError,
		CannotStartTormera,
		TormeraCrashed,
		InternalCodeError,

		Unknown,
		NextViewNotSupported,
		NoDownloadLinkFound,
		InstallerRunningTooLong,
	}
}
