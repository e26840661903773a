/*
 * Runs an installer's core work: it holds the install folder, makes the checks done before
 * installing, reads properties from an MSI package and runs each install step on a background
 * worker thread. A step is either a started program or the MSI installation through msi.dll.
 * runStep records the step's process and clears the shared result under stepLocker. The worker
 * stores the exit code or the MSI result when it ends, and callers poll
 * isProcessThreadStepFinished until a result appears. Starting a step replaces the one tracked
 * before it. Dispose releases the product mutex taken by acquireProductMutex and disposes the step
 * and Tormera processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using SoltaTix;

namespace SoltaTixManaged
{
	// the package's properties that the installer needs, read from the MSI
	public class DataFromMSI
	{
		/// <summary>
		/// Each field stays empty when the package can't be opened or the property can't be read.
		/// </summary>
		public string versionFromMsi = string.Empty;
		public string appDataFolderFromMsi = string.Empty;
		public string regKeyNameFromMsi = string.Empty;
		public string appDataChildFolderName = string.Empty;
	}

	/// <summary>
	/// The installer's core: the install folder, the checks before the installation and the steps
	/// that InstallerSteps runs on a worker thread (a program or the MSI). No WPF type in a field,
	/// so that the class also loads where WPF is missing.
	/// </summary>
	public class CiceApp : IDisposable
	{
		/// <summary>
		/// Besides 0, isProcessThreadStepFinished counts this result as success for every step, and
		/// ERROR_PRODUCT_VERSION only for the VC redistributable steps.
		/// </summary>
		const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
		const int ERROR_PRODUCT_VERSION = 1638;		// a newer version is already installed

		/// <summary>
		/// Verbose Windows Installer log, passed to MsiEnableLog at the start of the MSI step.
		/// </summary>
		string msiLogFile;
		/// <summary>
		/// Empty until a setter runs; it becomes the MSI's INSTALLDIR and the folder where
		/// Tormera.exe and TormeraPlayer.exe are looked up.
		/// </summary>
		string installDir = string.Empty;
		/// <summary>
		/// Held from a successful acquireProductMutex until Dispose.
		/// </summary>
		Mutex productMutex;

		// the running step: its program (none for the MSI) and its result once it has ended
		readonly object stepLocker = new object();
		Process stepProcess;
		/// <summary>
		/// runStep resets this to null before its worker starts, so a poll never reads the previous
		/// step's result as the new one's.
		/// </summary>
		int? stepResult;

		Process tormeraProcess;
		MsiInstallUIHandler msiUIHandler;	// kept, msi.dll calls it during the installation

		public CiceApp(string msiLogFile)
		{
			this.msiLogFile = msiLogFile;
		}

		// install folder

		public void setDefaultInstallationFolder(string folder)
		{
			// Expands environment variables, e.g. "%ProgramFiles%\Tormera\Tormera One" with
			// ProgramFiles set to "C:\Program Files" gives "C:\Program Files\Tormera\Tormera One";
			// unknown variables are left as written.
			installDir = Environment.ExpandEnvironmentVariables(folder);
		}

		/// <summary>
		/// Taken as given, without expanding variables.
		/// </summary>
		public void setUpdateInstallationFolder(string folder)
		{
			installDir = folder;
		}

		public void setMainPageData(string folder)
		{
			installDir = folder;
		}

		public string getInstallDir()
		{
			return installDir;
		}

		// checks before the installation

		public bool isAnotherMSIInProgress()
		{
			try
			{
				Mutex msiMutex;
				// The named mutex exists while another Windows Installer run holds it; if it can't
				// be found, nothing is in progress.
				if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", out msiMutex))
					return false;
				// Closing this handle only drops this process's reference, not the holder's.
				msiMutex.Dispose();
				return true;
			}
			catch (UnauthorizedAccessException)
			{
				return true;	// it exists, held by the installer service
			}
		}

		public bool acquireProductMutex(int viewId)
		{
			// One name per view, e.g. view 1001 gives "Global\TormeraProduct_1001"; the Global
			// prefix makes it shared across sessions.
			Mutex mutex = new Mutex(false, "Global\\TormeraProduct_" + viewId);
			try
			{
				// A zero timeout doesn't block: false means another process owns it, and the
				// unused handle is closed.
				if (!mutex.WaitOne(0))
				{
					mutex.Dispose();
					return false;
				}
			}
			catch (AbandonedMutexException) { }	// its holder ended without letting go: now it is ours
			// Kept in the field so it stays owned until Dispose.
			productMutex = mutex;
			return true;
		}

		public bool askUserToExitRunningApp(string message, string title)
		{
			// True only for OK; Cancel or closing the box gives false.
			return MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
		}

		public string browseFolder(string initialFolder, IntPtr ownerHandle, string title, string description)
		{
			// When the dialog reports it is ready, sets its window title and preselects
			// initialFolder; a wParam of 1 tells the dialog that lParam is a path string.
			BrowseCallbackProc callback = (hwnd, message, lParam, data) =>
			{
				if (message == BFFM_INITIALIZED)
				{
					SetWindowText(hwnd, title);
					SendMessage(hwnd, BFFM_SETSELECTIONW, (IntPtr)1, initialFolder);
				}
				return 0;
			};
			// pszDisplayName is a 260-character buffer for the shell to write the chosen item's
			// display name into.
			BROWSEINFO browseInfo = new BROWSEINFO { hwndOwner = ownerHandle, pszDisplayName = new string('\0', 260), lpszTitle = description, ulFlags = BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE, lpfn = callback };
			IntPtr pidl = SHBrowseForFolder(ref browseInfo);
			// Keeps the delegate reachable until SHBrowseForFolder returns, since native code
			// calls it through a marshalled pointer.
			GC.KeepAlive(callback);
			// Zero when the user cancels.
			if (pidl == IntPtr.Zero)
				return string.Empty;

			StringBuilder path = new StringBuilder(260);
			// False when the chosen item has no file-system path; the item list is freed either
			// way.
			bool isFolder = SHGetPathFromIDList(pidl, path);
			Marshal.FreeCoTaskMem(pidl);
			return isFolder ? path.ToString() : string.Empty;
		}

		public string getMachineUuid()
		{
			try
			{
				// The 64-bit view makes a 32-bit process read the same key; a missing key or value
				// gives an empty string, as does any exception.
				using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
					return key?.GetValue("MachineGuid") as string ?? string.Empty;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		// subject lists the signer's fields from C to CN, as "C=DE, ..., CN=Name"
		public bool verifyEmbeddedSignature(string file, string subject)
		{
			// Stays Zero if allocation never happens; freeing Zero does nothing.
			IntPtr fileInfoPtr = IntPtr.Zero;
			try
			{
				WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = file };
				fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
				Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
				WINTRUST_DATA trustData = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = WTD_UI_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = fileInfoPtr };
				Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
				// A window handle of -1 together with WTD_UI_NONE keeps the check from showing any
				// UI; 0 means the embedded signature verifies, any other result is logged as eight
				// hex digits.
				int trust = WinVerifyTrust((IntPtr)(-1), ref action, ref trustData);
				if (trust != 0)
				{
					ManagedData.g_serverLogAPI.reportError(string.Format("The signature of '{0}' does not verify (0x{1:X8})", file, trust));
					return false;
				}

				// Reads the signer's certificate from the file's signature.
				X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
				string signerSubject = signer.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines);
				// Field order doesn't matter: "C=DE, O=Org, CN=Name" and the signer's
				// newline-separated fields both become C=DE, CN=Name, O=Org after trimming and
				// sorting; the comparison is case-sensitive.
				if (distinguishedNameFields(signerSubject.Split('\r', '\n')).SequenceEqual(distinguishedNameFields(subject.Split(','))))
					return true;
				ManagedData.g_serverLogAPI.reportError("'" + file + "' is signed by another subject: " + signer.Subject);
				return false;
			}
			catch (Exception ex)
			{
				ManagedData.g_serverLogAPI.reportError("Cannot verify the signature of '" + file + "', ex=" + ex.Message);
				return false;
			}
			finally
			{
				Marshal.FreeHGlobal(fileInfoPtr);
			}
		}

		static IEnumerable<string> distinguishedNameFields(IEnumerable<string> fields)
		{
			// Trims every field, drops empty ones left by splitting on CR and LF, and sorts
			// ordinally.
			return fields.Select(field => field.Trim()).Where(field => field.Length > 0).OrderBy(field => field, StringComparer.Ordinal);
		}

		public DataFromMSI updateProductPropertiesFromMsi(string msiPath)
		{
			DataFromMSI data = new DataFromMSI();
			uint package;
			// Opens the package without regard to what is installed; a non-zero error returns the
			// empty data.
			uint error = MsiOpenPackageEx(msiPath, MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE, out package);
			if (error != 0)
			{
				ManagedData.g_serverLogAPI.reportError("Cannot open '" + msiPath + "' (error " + error + ")");
				return data;
			}
			data.versionFromMsi = getMsiProperty(package, "ProductVersion");
			data.appDataFolderFromMsi = getMsiProperty(package, "AppDataFolderName");
			data.regKeyNameFromMsi = getMsiProperty(package, "RegistryKeyName");
			// The last folder name: "C:\ProgramData\Tormera\" trims to "C:\ProgramData\Tormera"
			// and gives "Tormera", where the trailing backslash alone would give an empty name.
			data.appDataChildFolderName = Path.GetFileName(data.appDataFolderFromMsi.TrimEnd('\\'));
			MsiCloseHandle(package);
			return data;
		}

		static string getMsiProperty(uint package, string name)
		{
			// Room for 1024 characters; any non-zero result, such as a value that doesn't fit,
			// gives an empty string.
			uint length = 1024;
			StringBuilder value = new StringBuilder((int)length);
			return MsiGetProperty(package, name, value, ref length) == 0 ? value.ToString() : string.Empty;
		}

		// process steps

		public bool launchProcess(string path, string args, bool waitForExit)
		{
			Process process = startProgram(path, args);
			// startProgram has already reported the failure.
			if (process == null)
				return false;
			Thread step = runStep("'" + path + "'", process, () =>
			{
				process.WaitForExit();
				return process.ExitCode;
			});
			// Joining blocks the caller until the program has exited and its result is stored.
			if (waitForExit)
				step.Join();
			return true;
		}

		// runs the step's work on a worker thread; its result is the program's exit code or the MSI's
		internal Thread runStep(string name, Process process, Func<int> work)
		{
			Thread thread = new Thread(() =>
			{
				// Stays -1 when the work throws, so the step counts as failed.
				int result = -1;
				try { result = work(); }
				catch (Exception ex) { ManagedData.g_localLogger.logError(name + " failed, ex=" + ex.Message); }
				ManagedData.g_localLogger.logInfo(name + " ended with " + result);
				lock (stepLocker)
					stepResult = result;
			}) { IsBackground = true };

			// Replaces and disposes the previous step's process and clears the result before the
			// worker starts, so the worker's store always comes after this reset.
			lock (stepLocker)
			{
				stepProcess?.Dispose();
				stepProcess = process;
				stepResult = null;
			}
			thread.Start();
			return thread;
		}

		public bool isProcessThreadStepFinished(InstallStep step, ref bool success)
		{
			lock (stepLocker)
			{
				// Still running: success is left untouched.
				if (!stepResult.HasValue)
					return false;
				bool isVCRedistStep = step == InstallStep.RunVCRedistInstaller_x86 || step == InstallStep.RunVCRedistInstaller_x64;
				// E.g. 3010 succeeds for any step, 1638 only for the two VC redistributable steps,
				// and -1 from a failed worker never succeeds.
				success = stepResult == 0 || stepResult == ERROR_SUCCESS_REBOOT_REQUIRED || (isVCRedistStep && stepResult == ERROR_PRODUCT_VERSION);
				return true;
			}
		}

		public void stopProcessThreadStep(InstallStep step)
		{
			lock (stepLocker)
			{
				try
				{
					// Killing the program lets the worker's WaitForExit return, and its exit code
					// becomes the step's result; any exception from Kill is logged, not thrown.
					stepProcess.Kill();
					ManagedData.g_localLogger.logInfo("Stopped step " + step);
				}
				catch (Exception ex)
				{
					ManagedData.g_localLogger.logError("Cannot stop step " + step + ", ex=" + ex.Message);
				}
			}
		}

		public bool step_LaunchPCInstallation(string msiPath)
		{
			ManagedData.g_localLogger.logInfo("Installing '" + msiPath + "' into '" + installDir + "'");
			// Stored in the field before the worker hands it to MsiSetExternalUI.
			msiUIHandler = onMsiMessage;
			runStep("MSI '" + msiPath + "'", null, () =>
			{
				// Runs on the worker: no built-in installer UI, the verbose log to msiLogFile, and
				// only fatal errors, errors and warnings sent to onMsiMessage.
				MsiSetInternalUI(INSTALLUILEVEL_NONE, IntPtr.Zero);
				MsiEnableLog(INSTALLLOGMODE_VERBOSE_ALL, msiLogFile, 0);
				MsiSetExternalUI(msiUIHandler, INSTALLLOGMODE_FATALEXIT | INSTALLLOGMODE_ERROR | INSTALLLOGMODE_WARNING, IntPtr.Zero);
				// The folder is quoted so spaces survive, e.g. INSTALLDIR="C:\Program
				// Files\Tormera\Tormera One"; the returned code becomes the step's result.
				return (int)MsiInstallProduct(msiPath, "INSTALLDIR=\"" + installDir + "\"");
			});
			return true;
		}

		// shows the MSI's fatal errors, errors and warnings and returns the button pressed
		int onMsiMessage(IntPtr context, uint messageType, string message)
		{
			string caption;
			// The high byte is the message kind and the low 24 bits are message box flags:
			// 0x01000030 picks the error caption and passes 0x30 on.
			switch (messageType & 0xFF000000)
			{
				case INSTALLMESSAGE_FATALEXIT: caption = ManagedData.g_MSIMessageCaption_FatalError; break;
				case INSTALLMESSAGE_ERROR: caption = ManagedData.g_MSIMessageCaption_Error; break;
				case INSTALLMESSAGE_WARNING: caption = ManagedData.g_MSIMessageCaption_Warning; break;
				// Every other kind returns 0 without showing anything.
				default: return 0;
			}
			ManagedData.g_serverLogAPI.reportError("MSI: " + message);
			// The pressed button's id goes back to msi.dll as the handler's answer.
			return MessageBoxW(IntPtr.Zero, message, caption, messageType & 0x00FFFFFF);
		}

		// Tormera

		public bool startTormeraApp()
		{
			// The process is kept for isTormeraAlive.
			tormeraProcess = startProgram(Path.Combine(installDir, "Tormera.exe"), string.Empty);
			return tormeraProcess != null;
		}

		public bool isTormeraAlive()
		{
			// False before startTormeraApp succeeds and after the program exits.
			return tormeraProcess != null && !tormeraProcess.HasExited;
		}

		public void launchTormeraPlayer()
		{
			string tormeraPlayer = Path.Combine(installDir, "TormeraPlayer.exe");
			if (File.Exists(tormeraPlayer))
				startProgram(tormeraPlayer, string.Empty)?.Dispose();
		}

		Process startProgram(string fileName, string arguments)
		{
			try
			{
				// Runs the file directly in its own folder; any start failure goes to the server
				// log and returns null.
				Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(fileName) });
				ManagedData.g_localLogger.logInfo("Started '" + fileName + "' " + arguments);
				return process;
			}
			catch (Exception ex)
			{
				ManagedData.g_serverLogAPI.reportError("Cannot start '" + fileName + "', ex=" + ex.Message);
				return null;
			}
		}

		public void Dispose()
		{
			if (productMutex != null)
			{
				// Released before the handle is closed.
				productMutex.ReleaseMutex();
				productMutex.Dispose();
				productMutex = null;
			}
			// Taken under the lock shared with runStep and stopProcessThreadStep.
			lock (stepLocker)
			{
				stepProcess?.Dispose();
				stepProcess = null;
			}
			tormeraProcess?.Dispose();
			tormeraProcess = null;
		}

		// msi.dll

		const uint INSTALLMESSAGE_FATALEXIT = 0x00000000;
		const uint INSTALLMESSAGE_ERROR = 0x01000000;
		const uint INSTALLMESSAGE_WARNING = 0x02000000;
		const uint INSTALLLOGMODE_FATALEXIT = 0x1;
		const uint INSTALLLOGMODE_ERROR = 0x2;
		const uint INSTALLLOGMODE_WARNING = 0x4;
		const uint INSTALLLOGMODE_VERBOSE_ALL = 0x1FDF;	// every message and the verbose output, as "/l*v"
		const int INSTALLUILEVEL_NONE = 2;
		const uint MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE = 1;

		/// <summary>
		/// Matches the native handler's calling convention, with Unicode strings.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
		delegate int MsiInstallUIHandler(IntPtr context, uint messageType, string message);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		static extern uint MsiOpenPackageEx(string packagePath, uint options, out uint package);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		static extern uint MsiGetProperty(uint install, string name, StringBuilder value, ref uint valueLength);

		[DllImport("msi.dll")]
		static extern uint MsiCloseHandle(uint handle);

		[DllImport("msi.dll")]
		static extern int MsiSetInternalUI(int uiLevel, IntPtr window);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		static extern uint MsiEnableLog(uint logMode, string logFile, uint logAttributes);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		static extern MsiInstallUIHandler MsiSetExternalUI(MsiInstallUIHandler handler, uint messageFilter, IntPtr context);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		static extern uint MsiInstallProduct(string packagePath, string commandLine);

		// wintrust.dll

		static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
		const uint WTD_UI_NONE = 2;
		const uint WTD_CHOICE_FILE = 1;

		/// <summary>
		/// Field order must match the native structure; cbStruct is filled from Marshal.SizeOf.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct WINTRUST_FILE_INFO
		{
			public uint cbStruct;
			public string pcwszFilePath;
			public IntPtr hFile;
			public IntPtr pgKnownSubject;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct WINTRUST_DATA
		{
			public uint cbStruct;
			public IntPtr pPolicyCallbackData;
			public IntPtr pSIPClientData;
			public uint dwUIChoice;
			public uint fdwRevocationChecks;
			public uint dwUnionChoice;
			public IntPtr pFile;
			public uint dwStateAction;
			public IntPtr hWVTStateData;
			public IntPtr pwszURLReference;
			public uint dwProvFlags;
			public uint dwUIContext;
		}

		[DllImport("wintrust.dll")]
		static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WINTRUST_DATA data);

		// shell32.dll and user32.dll

		const uint BIF_RETURNONLYFSDIRS = 0x1;
		const uint BIF_NEWDIALOGSTYLE = 0x40;
		const uint BFFM_INITIALIZED = 1;
		const uint BFFM_SETSELECTIONW = 0x467;

		/// <summary>
		/// Called by the folder dialog; 0 is returned for every message.
		/// </summary>
		delegate int BrowseCallbackProc(IntPtr hwnd, uint message, IntPtr lParam, IntPtr data);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct BROWSEINFO
		{
			public IntPtr hwndOwner;
			public IntPtr pidlRoot;
			public string pszDisplayName;
			public string lpszTitle;
			public uint ulFlags;
			public BrowseCallbackProc lpfn;
			public IntPtr lParam;
			public int iImage;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr SHBrowseForFolder(ref BROWSEINFO browseInfo);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder path);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern bool SetWindowText(IntPtr hwnd, string text);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr wParam, string lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);
	}
}
