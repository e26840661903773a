/*
 * Runs the installer as a sequence of InstallStep values that a caller advances by calling
 * onTimerTick repeatedly. On each tick, isStepFinished checks whether the current step's
 * background work has ended. When it has, currentStep is advanced, the step text and progress
 * range come from stepDisplayTexts, and startCurrentStep launches the next step. The work itself
 * runs off the tick: the archive download on a Task, the unpack, redistributable and MSI steps
 * through CiceApp process threads, and the final handshake on a named-pipe thread. Results come
 * back through lock-guarded or volatile fields, and a step that finishes unsuccessfully ends the
 * run through actionExitInstaller. After a successful MSI step, runPostMSISteps writes firewall,
 * batch-file, config and registry data derived from the MSI's properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using SoltaTixManaged;
using RSLogger;
using BelsaTra.Utils;
using Microsoft.Win32;
using ManagedInterfaces;


namespace SoltaTix
{
	/// <summary>
	/// Declaration order is the execution order: onTimerTick moves on with currentStep++, and
	/// IsCancelEnabled compares steps with &lt;, so reordering or inserting members changes both.
	/// </summary>
	public enum InstallStep
    {
		Welcome,

		DownloadSetupArchive,
		UnpackSetupArchive,										//SFX package
		UpdateMsiFile,

		RunVCRedistInstaller_x86,
		RunVCRedistInstaller_x64,
		RunNetCoreInstaller,

		MSI,

		LaunchTormera,

		Finished
	}

    public class InstallerSteps
	{
        public const int TIMER_TICK = 500;
		/// <summary>
		/// Percent of the remaining gap to the step's maximum that is added on each tick when no
		/// real progress is known.
		/// </summary>
		const int increaseProgressAtTimerTick = 5;

		public const string _RSRegistryBaseFolder = "Software\\Tormera";

		static RSLogger.IRSLogger logger = RSLogger.RSLogManager.GetLogger("SoltaTix");

		/// <summary>
		/// Static, so the current step is shared by every InstallerSteps instance and can be read
		/// without one.
		/// </summary>
		public static InstallStep currentStep { get; private set; } = InstallStep.Welcome;

		SoltaTixManaged.CiceApp iceApp;
        string sfxArchivePath = string.Empty;
		ConfigFile configFile = ConfigFile.Instance;


		public Action<ExitReason> actionExitInstaller;
		bool skipDownloadArchiveStep;

		int currentStepMinPercentage = 0;
		int currentStepMaxPercentage = 0;

		/// <summary>
		/// Guards currentStepInfo and currentStepAdditionalInfo, which the pipe thread writes while
		/// the tick reads them.
		/// </summary>
		readonly object locker = new object();
		string currentStepInfo = string.Empty;
		string currentStepAdditionalInfo = string.Empty;
		/// <summary>
		/// Maps a step to its display text and the overall percentage reached when it ends; steps
		/// with no entry keep the previous text and range.
		/// </summary>
		Dictionary<InstallStep, KeyValuePair<string, int>> stepDisplayTexts = new Dictionary<InstallStep, KeyValuePair<string, int>>();

		string extractSFXDir = string.Empty;

		bool DEBUG_UseUnpackedFolder;
		ILoggingAPI loggingAPI;
		public static bool useEllemexLicense = false;


		object sfxArchive_Synch = new object();
		/// <summary>
		/// Any value above 100, including the initial one, means no real download percentage is
		/// known, and onTimerTick then simulates progress instead.
		/// </summary>
		volatile byte sfxArchive_DownloadedPercentage = 111;
		/// <summary>
		/// Set once the download has ended and the downloaded file has been checked. When no file
		/// was written, the download step ends with CannotDownloadArchive.
		/// </summary>
		ExitReason? sfxArchiveDownloadEnded = null;

	
		public string CurrentStepInfo
		{
			get
			{
				lock (locker)
				{
					return currentStepInfo;
				}
			}
			private set
			{
				lock (locker)
				{
					currentStepInfo = value;
				}
			}
		}
		public string CurrentStepAdditionalInfo
		{
			get
			{
				lock (locker)
				{
					return currentStepAdditionalInfo;
				}
			}
			private set
			{
				lock (locker)
				{
					currentStepAdditionalInfo = value;
				}
			}
		}
		SoltaTixManaged.DataFromMSI dataFromMSI;

		/// <summary>
		/// Must be filled before the ticks reach a step for that step's text and range to be used;
		/// a repeated call for the same step replaces the earlier entry.
		/// </summary>
		public void setStepDisplayTextAndProgress(InstallStep step, int maxPercentage, string text)
		{
			stepDisplayTexts[step] = new KeyValuePair<string, int>(text, maxPercentage);
		}

		public int CurrentProgressPercentage { get; private set; }

		public InstallerSteps(CiceApp iceApp, string appFolder, string sfxArchivePath, bool skipDownloadArchiveStep, ILoggingAPI loggingAPI)
		{
			this.iceApp = iceApp;
			this.sfxArchivePath = sfxArchivePath;
			this.skipDownloadArchiveStep = skipDownloadArchiveStep;
			this.loggingAPI = loggingAPI;

			// When this debug folder exists, it becomes the extract folder: download and unpack
			// are skipped, and cleanup leaves the folder in place.
			var sfxExtractDir_DEBUG = appFolder + @"\DEBUG_SoltaTixArchive\";
			DEBUG_UseUnpackedFolder = Directory.Exists(sfxExtractDir_DEBUG);
			extractSFXDir = DEBUG_UseUnpackedFolder ? sfxExtractDir_DEBUG : Path.Combine(Path.GetTempPath(), @"Tormera\TempSFX");
		}

		//onTimerTick
		//returns if should continue
		public bool onTimerTick()
        {
			// Welcome always reports finished, so the first tick only moves on to the first real
			// step.
			ExitReason exitReason = ExitReason.Success;
            if (isStepFinished(currentStep, ref exitReason))
            {
				InstallerLoggingAPI.onStepEnded(exitReason);

				// The finished step's exit reason decides the outcome: anything other than Success
				// ends the run and stops the ticks.
				if (exitReason != ExitReason.Success)
				{
					actionExitInstaller(exitReason);
					return false;
				}
				else
				{
					// LaunchTormera is the last working step, so its success exits the installer
					// instead of advancing to Finished.
					switch (currentStep)
                    {
						// Post-install work runs only after a successful MSI step, before
						// LaunchTormera is started.
						case InstallStep.MSI: runPostMSISteps(); break;
						case InstallStep.LaunchTormera: actionExitInstaller(ExitReason.Success); return false;
					}
				}
				
				// Progress snaps to the finished step's maximum before advancing, so simulated
				// progress that stalled short of it does not carry over.
				CurrentProgressPercentage = currentStepMaxPercentage;
				currentStep++;

				// With skipDownloadArchiveStep the existing archive at sfxArchivePath is unpacked;
				// with the debug folder, unpacking is skipped too and the MSI is read straight
				// from that folder.
				if (currentStep == InstallStep.DownloadSetupArchive)
					if (skipDownloadArchiveStep || DEBUG_UseUnpackedFolder)
						currentStep = DEBUG_UseUnpackedFolder ? InstallStep.UpdateMsiFile : InstallStep.UnpackSetupArchive;

				if (stepDisplayTexts.ContainsKey(currentStep))
				{					
					CurrentStepInfo = stepDisplayTexts[currentStep].Key;
					// The new range starts where the previous one ended; steps skipped above leave
					// no gap because their ranges are never entered.
					currentStepMinPercentage = currentStepMaxPercentage;
					currentStepMaxPercentage = stepDisplayTexts[currentStep].Value;
				}

				InstallerLoggingAPI.logStepStarting();
				// startCurrentStep returns false for steps it cannot start and for Welcome or
				// Finished, and the run then ends with InternalCodeError.
				if (!startCurrentStep())
                {
					InstallerLoggingAPI.logStepFailedToStart();
					actionExitInstaller(ExitReason.InternalCodeError);
					return false;
                }	
			}
			else
            {
				bool needToSimulatePercentages = true;
				if (currentStep == InstallStep.DownloadSetupArchive)	// download the setup exe archive
					if (sfxArchive_DownloadedPercentage <= 100)
					{
						// Real download progress is scaled into the step's range, for example min
						// 10, max 40 and 50% downloaded gives 10 + 50 * 30 / 100 = 25.
						CurrentProgressPercentage = currentStepMinPercentage + (sfxArchive_DownloadedPercentage * (currentStepMaxPercentage - currentStepMinPercentage) / 100);
						CurrentStepAdditionalInfo = string.Format("{0}%", this.sfxArchive_DownloadedPercentage);
						needToSimulatePercentages = false;
					}				
				
				if (needToSimulatePercentages)
                {
					// Each tick adds 5% of the remaining gap, for example 20 toward 40 adds 1;
					// integer division makes the step 0 once the gap is under 20, so progress then
					// holds until the step ends.
					CurrentProgressPercentage += (increaseProgressAtTimerTick * (currentStepMaxPercentage - CurrentProgressPercentage)) / 100;
					CurrentStepAdditionalInfo = string.Empty;  
				}					
			}

			return true;
        }


		CancellationTokenSource downloadTokenSource = new CancellationTokenSource();

		public async Task downloadArchive(string url, string filePath, CancellationToken token)
		{
			// File.Create runs before the request, so once it succeeds the file exists even if the
			// request or read fails; downloadAndCheckArchive then decides by signature and
			// cancellation.
			try
            { 
				// Create truncates an existing file, so no old trailing bytes remain.
				using (var archive = System.IO.File.Create(filePath))
				{
					using (var client = new HttpClient())
					{
						using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
						{
							// Without a Content-Length header the size is -1, the percentage is
							// never set, and the progress bar falls back to simulation.
							var totalSize = response.Content.Headers.ContentLength ?? -1L;

							using (var stream = await response.Content.ReadAsStreamAsync())
							{
								long totalRead = 0L;
								byte[] buffer = new byte[4096];
								while (!token.IsCancellationRequested)
								{
									// Cancelling the token either ends the loop or makes ReadAsync
									// throw, and the exception lands in the catch below, so the
									// method itself never throws.
									int read = await stream.ReadAsync(buffer, 0, buffer.Length, token);
									if (read == 0)
										break;
									archive.Write(buffer, 0, read);
									totalRead += read;

									// Math.Min caps the value at 100 so the byte cast cannot
									// overflow.
									if (totalSize > 0)
									{
										// 100 * totalRead is computed as a long, so large files
										// do not overflow before the division.
										sfxArchive_DownloadedPercentage = (byte)Math.Min(100, (100 * totalRead / totalSize));
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
            {
				loggingAPI.reportError(@"Archive download error " + ex.Message);
            }
		}



		private async Task downloadAndCheckArchive(string url, string filePath, CancellationToken token)
		{
			await downloadArchive(url, filePath, token);
			// The result stays CannotDownloadArchive unless the file exists, passes
			// verifyEmbeddedSignature against the given subject, and no cancellation was
			// requested; otherwise the file is deleted and any delete error is ignored.
			ExitReason exitReason = ExitReason.CannotDownloadArchive;
			if (File.Exists(filePath))
			{
				exitReason = ExitReason.Success;
				string certificate = "C=DE, S=Baden Wuerttemberg, L=Karlsruhe, O=Tormera AG, OU=Digital ID Class 3 - Microsoft Software Validation v2, CN=Tormera AG";

				if (token.IsCancellationRequested || !iceApp.verifyEmbeddedSignature(filePath, certificate))
				{
					exitReason = ExitReason.CannotDownloadArchive;
					try
					{
						File.Delete(filePath);
					}
					catch(Exception) { }
				}
			}
			// Written under the same lock that isStepFinished reads, and set only once at the end,
			// so the step cannot be seen as finished while the file is still being checked.
			lock (sfxArchive_Synch)
			{
				sfxArchiveDownloadEnded = exitReason;
			}
		}
		
		// START STEP
		bool startCurrentStep()
        {
			string url;
			switch (currentStep)
			{
				case InstallStep.DownloadSetupArchive:                  // download the setup exe archive
					url = $@"http://mirror.example/retail/?productid=1&view={(int)configFile.TormeraView}&partnerid={configFile.PartnerId}&package={GlobalUtils.TormeraAppGeneration}&affiliate={configFile.AffiliateId}&regtype=0&version={configFile.ProductVersion}&installer=sfx&downloadTry=1";
					// The task is not awaited; completion is only observed through
					// sfxArchiveDownloadEnded on later ticks.
					Task.Run(() => downloadAndCheckArchive(url, sfxArchivePath, downloadTokenSource.Token));
					return true;

				case InstallStep.UnpackSetupArchive:                  // unpack the setup exe archive
				
					// The folder is deleted first so that files from an earlier extraction are not
					// mixed with the new ones.
					if (Directory.Exists(extractSFXDir))
						Directory.Delete(extractSFXDir, true);
					Directory.CreateDirectory(extractSFXDir);
					logger.Info("STEP unpack setup archive");
					return iceApp.launchProcess(sfxArchivePath, $@"-d""{extractSFXDir}"" -s", false);


				case InstallStep.UpdateMsiFile:		// update the MSI file:
				
					var msiFilePath = Path.Combine(extractSFXDir, ViewDependentData.Instance.MsiFileName);
					if (!File.Exists(msiFilePath))
					{
						logger.ErrorFormat("Cannot find .msi file : [{0}]", msiFilePath);
						return false;
					}
					logger.Info("STEP update MSI file" + msiFilePath);

					// dataFromMSI is kept for later: runPostMSISteps uses its folder and registry
					// key names, so this step must run before MSI.
					dataFromMSI = iceApp.updateProductPropertiesFromMsi(msiFilePath);
					// The MSI version gets a "20" prefix, for example "24.1" becomes "2024.1".
					if (!string.IsNullOrEmpty(dataFromMSI.versionFromMsi))
					    configFile.ProductVersion = "20" + dataFromMSI.versionFromMsi;

					// write the ProductPaths.ini file
					string importIni = ManagedInterfaces.TormeraProducts.isTormeraOneProductOrSubproduct(configFile.TormeraView) ? "true" : "false";
					var iniText = "[Paths]\r\n" + 
						"AppDataFolderName=" + dataFromMSI.appDataFolderFromMsi + "\r\n" +
						"RegistryKeyName=" + dataFromMSI.regKeyNameFromMsi + "\r\n" +
						"ImportFromOlderTormera=" + importIni + "\r\n";
					// A failure to write the ini file is only reported; the step still returns
					// true and the install continues.
					string productPathsIni = System.IO.Path.Combine(extractSFXDir, "AppData\\ProductPaths.ini");
					try { System.IO.File.WriteAllText(productPathsIni, iniText); }
					catch (Exception ex) { loggingAPI.reportError("Failed to write ProductPaths.ini ('" + extractSFXDir + "'), ex=" + ex.Message); }
					return true;

				case InstallStep.RunVCRedistInstaller_x86:				// install vc redist x86
					logger.Info("Started installing VC redistributable x86");
					return iceApp.launchProcess(Path.Combine(extractSFXDir, "VC_redist.x86.exe"), "/q /norestart  /install", false);

				case InstallStep.RunVCRedistInstaller_x64:				// install vc redist x64
					logger.Info("Started installing VC redistributable x64");
					return iceApp.launchProcess(Path.Combine(extractSFXDir, "VC_redist.x64.exe"), "/q /norestart  /install", false);

				case InstallStep.RunNetCoreInstaller:					// install Net Core runtime
					logger.Info("Started installing Net Core runtime");
					return iceApp.launchProcess(Path.Combine(extractSFXDir, "NetCoreRuntime.exe"), "/quiet", false);

				case InstallStep.MSI:                      // launch installation
					// Running TormeraMediaServer processes are killed before the MSI starts; a
					// failed kill, such as on a process that already exited, is ignored.
					killTormeraMediaServers();
					return iceApp.step_LaunchPCInstallation(Path.Combine(extractSFXDir, ViewDependentData.Instance.MsiFileName));

				case InstallStep.LaunchTormera:            // launch tormera
					// This path reports CannotStartTormera itself and returns true so that
					// onTimerTick does not also exit with InternalCodeError.
					if (!System.IO.File.Exists(getTormeraExePath()))
						loggingAPI.reportError("Cannot find Tormera.exe (maybe is quarantined?)");
					else if (iceApp.startTormeraApp())
					{
						logger.Info("Succesfully started Tormera");
						startTormeraClientCommunication();
						return true;
					}
					loggingAPI.reportError("Cannot start Tormera!");
					actionExitInstaller(ExitReason.CannotStartTormera);
					return true;
			}
			return false;
		}

		private void killTormeraMediaServers()
		{
			var tormeraMediaServerProcesses = Process.GetProcessesByName("TormeraMediaServer");
			foreach (var p in tormeraMediaServerProcesses)
			{
				try
				{ p.Kill(); }
				catch { }
			}
		}

		string getTormeraExePath()
		{
			return Path.Combine(iceApp.getInstallDir(), "Tormera.exe");
		}

		/// <summary>
		/// Maps a process-driven step that ended unsuccessfully to its ExitReason; both
		/// redistributable steps share VCRedistInstallError.
		/// </summary>
		ExitReason getExitReason(InstallStep step)
        {
            switch (step)
            {
				case InstallStep.UnpackSetupArchive: return ExitReason.CannotUnpackSetupArchive;
				case InstallStep.RunVCRedistInstaller_x86: return ExitReason.VCRedistInstallError;
				case InstallStep.RunVCRedistInstaller_x64: return ExitReason.VCRedistInstallError;
				case InstallStep.RunNetCoreInstaller: return ExitReason.NetCoreInstallError;
				case InstallStep.MSI: return ExitReason.MSIError;
				default: return ExitReason.InternalCodeError;
			}
		}

		bool isStepFinished(InstallStep step, ref ExitReason exitReason)
        {
			switch (step)
            {
				case InstallStep.Welcome:
				// UpdateMsiFile does its work synchronously in startCurrentStep, so it counts as
				// finished on the next tick.
				case InstallStep.UpdateMsiFile:
					exitReason = ExitReason.Success;
					return true;

				case InstallStep.DownloadSetupArchive:
					lock (sfxArchive_Synch)
                    {
						if (this.sfxArchiveDownloadEnded.HasValue)
						{
							exitReason = this.sfxArchiveDownloadEnded.Value;
							return true;
						}
					}
					return false;

				case InstallStep.UnpackSetupArchive:
				case InstallStep.RunVCRedistInstaller_x86:
				case InstallStep.RunVCRedistInstaller_x64:
				case InstallStep.RunNetCoreInstaller:
				case InstallStep.MSI:
					bool isSuccessExitReason = false;
					// CiceApp tracks the process started for this step; isSuccessExitReason is
					// only meaningful once the call returns true.
					if (iceApp.isProcessThreadStepFinished(step, ref isSuccessExitReason))
					{
						exitReason = isSuccessExitReason ? ExitReason.Success : getExitReason(step);
						return true;
					}
					return false;
				case InstallStep.LaunchTormera:
					if (iceApp.isTormeraAlive())
                    {
						// A dead process ends the run through actionExitInstaller here rather than
						// through exitReason, and the method returns false.
						exitReason = ExitReason.Success;
						// While the process is alive, the step ends only when the pipe thread sets
						// tormeraIsReady.
						return tormeraIsReady;
                    }
					else
                    {
						actionExitInstaller(ExitReason.TormeraCrashed);
						return false;
                    }
			}

			return false;
		}

		public static string readEllemexLicenseKeyFromRegistry()
		{
			string ellemex_LicenseKey = null;
			// Returns null unless useEllemexLicense is set; a missing key or value also yields
			// null because null is the default passed to GetValue.
			if (useEllemexLicense)
			{ 
				try
				{ 
					ellemex_LicenseKey = Registry.GetValue($"HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Ellemex\\Shared\\ProductType", $"Tormera2024_80009", null) as string;
				}
				catch (Exception ex) { logger.ErrorFormat("Cannot read the license from Ellemex registry path", ex.Message); }
			}
			return ellemex_LicenseKey;
		}

		void writeInstallPathInRegistryForEllemex()
        {
			string ellemex_RegistryKey = null;
			// Only the two listed view values write an InstallPath. For 1001 this also requires
			// useEllemexLicense.
			switch ((int)configFile.TormeraView)
            {
				case 1001:	// TORMERAONE_ARP
					if (useEllemexLicense)
					{
						// The key name depends on GlobalUtils: IsTormeraForever selects a fixed
						// product folder, otherwise the app generation is part of the name.
						string app = GlobalUtils.IsTormeraForever ? "TormeraOne" : $"Tormera_{GlobalUtils.TormeraAppGeneration}";
						ellemex_RegistryKey = $"{ _RSRegistryBaseFolder }\\" + app + "\\Common";
					}
					break;
				case 1029:	// MCR_ARP
					ellemex_RegistryKey = $"{_RSRegistryBaseFolder}\\MusicRecorder_{GlobalUtils.TormeraAppGeneration}\\Common";
					break;
			}

			if (ellemex_RegistryKey != null)
            {
				try
				{
					// CreateSubKey opens the key or creates it, and any exception is logged
					// instead of stopping the post-MSI work.
					using (RegistryKey commonRegistryKey = Registry.LocalMachine.CreateSubKey(ellemex_RegistryKey))
						commonRegistryKey?.SetValue("InstallPath", iceApp.getInstallDir());
				}
				catch (Exception ex) { logger.ErrorFormat("Cannot write the InstallPath for Ellemex in registry path {0} (ex={1})", ellemex_RegistryKey, ex.Message); }
			}
		}

		/// <summary>
		/// Called from onTimerTick after a successful MSI step and before the step advances; the
		/// batch files and the player are started without waiting for them.
		/// </summary>
		void runPostMSISteps()
        {
			runAddFirewallExceptions();
			runPostMsiBatchFile();
			iceApp.launchTormeraPlayer();

            // The current config is saved into the Update folder of the new install directory.
            ConfigFile.Instance.saveConfigFile(Path.Combine(iceApp.getInstallDir(), "Update\\SoltaTix.ini"));
			writeInstallPathInRegistryForEllemex();
			writeSoltaTixSettingsInRegistry();
		}
		
		void writeSoltaTixSettingsInRegistry()
        {
			string ellemex_LicenseKey = readEllemexLicenseKeyFromRegistry();

			// Write the SoltaTixSettings value
			String settings = String.Empty;
			// Each entry is added with a leading comma that is stripped later; the language is
			// only stored for a fresh installation, not an update.
			if (!configFile.IsUpdateInstallation)
				settings += ",Language=" + SoltaTix.CurrentLanguage;
			if (configFile.TormeraView != ManagedInterfaces.TormeraViewType.AV_None)
				settings += $",InstalledTormeraView={(int)configFile.TormeraView}";
			if (!string.IsNullOrEmpty(configFile.AffiliateId))
				settings += ",AffiliateID=" + configFile.AffiliateId;
			if (!(string.IsNullOrEmpty(configFile.PartnerId)))
				settings += ",PartnerID=" + configFile.PartnerId;
			if (configFile.IsFreeForAccount)
				settings += ",FreeForAccount=1";
			if (configFile.IsProductActivationDialogNeeded)
				settings += ",ProductActivationDialogNeeded=1";
			if (configFile.AskNameAtProductActivation)
				settings += ",AskNameAtProductActivation=1";

			// An Ellemex license overrides the configured one and always makes login at activation
			// optional.
			if (string.IsNullOrEmpty(ellemex_LicenseKey))
            {
				// These two settings come from the config file only when no Ellemex license key
				// was read.
				if (configFile.LoginAtActivationIsOptional)
					settings += ",LoginAtActivationIsOptional=1";
				if (!string.IsNullOrEmpty(configFile.License))
					settings += ",InstallerLicense=" + configFile.License;
			}
			else
            {
				settings += ",InstallerLicense=" + ellemex_LicenseKey;
				settings += ",LoginAtActivationIsOptional=1";
			}

			if (settings.Length > 0)
			{
				// Drops the leading comma, for example ",Language=en,PartnerID=7" becomes
				// "Language=en,PartnerID=7".
				settings = settings.Substring(1);
				// write it into registry
				try
				{
					// Uses the same regKeyNameFromMsi that UpdateMsiFile wrote to
					// ProductPaths.ini, under the 64-bit HKLM view; OpenSubKey returns null for a
					// missing key, and CreateSubKey is then used.
					string keyPath = "Software\\Tormera\\" + dataFromMSI.regKeyNameFromMsi + "\\Common";
					using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree) ??
											 RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
					{
						if (key == null)
							logger.Error("Cannot access HKLM\\" + keyPath + " !!!");
						else
						{
							key.SetValue("SoltaTixSettings", settings);
							logger.Debug(keyPath + "\\SoltaTixSettings = " + settings);
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error("Cannot write the SoltaTixSettings in registry for '" + dataFromMSI.regKeyNameFromMsi + "' (ex=" + ex.Message + ") !!!");
				}
			}
		}

		void runAddFirewallExceptions()
        {
            // add tormera to firewall exceptions        
            string taskName = dataFromMSI.appDataChildFolderName.Replace(' ', '_');
            Process mynetshProc = new Process();
			mynetshProc.StartInfo.UseShellExecute = false;
			mynetshProc.StartInfo.RedirectStandardOutput = false;
			mynetshProc.StartInfo.FileName = @"mynetsh.bat";
			mynetshProc.StartInfo.Arguments = taskName + " \"" + getTormeraExePath() + "\"";
            mynetshProc.StartInfo.CreateNoWindow = true;
			// Disposing right after Start only releases the Process object; the batch file keeps
			// running and its result is not checked.
			mynetshProc.Start();
			mynetshProc.Dispose();
		}

        void runPostMsiBatchFile()
        {
			// post_msi.bat is optional: it runs only if the installed files contain it.
			string postMsiFilename = Path.Combine(iceApp.getInstallDir(), "post_msi.bat");
			if (File.Exists(postMsiFilename))
			{
				Process proc = new Process();
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.RedirectStandardOutput = false;
				proc.StartInfo.FileName = postMsiFilename;
				proc.StartInfo.CreateNoWindow = true;
				proc.Start();
				proc.Dispose();
			}
		}
		
		public bool IsCancelEnabled
        {
			// True for every step before MSI, from Welcome through RunNetCoreInstaller.
			get { return currentStep < InstallStep.MSI; }
        }
        
        public void cancelInstaller()
		{
			// Only the download and the process-driven steps before MSI can be stopped; any other
			// step returns without exiting the installer.
			switch(currentStep)
            { 
				case InstallStep.DownloadSetupArchive:
					// The download task then fails the token check in downloadAndCheckArchive and
					// deletes the partial file.
					downloadTokenSource.Cancel();
					break;				
				case InstallStep.UnpackSetupArchive:
				case InstallStep.RunVCRedistInstaller_x86:
				case InstallStep.RunVCRedistInstaller_x64:
				case InstallStep.RunNetCoreInstaller:
					iceApp.stopProcessThreadStep(currentStep);
					break;
				default: return;
			}
			actionExitInstaller(ExitReason.Canceled);
		}

		bool canceledUnpacking = false;

		public void cleanup()
		{
			// The debug folder is never deleted, and deletion is also skipped when
			// canceledUnpacking is set; any error is logged.
			if (!DEBUG_UseUnpackedFolder && Directory.Exists(extractSFXDir) && !canceledUnpacking)
				try
				{
					Directory.Delete(extractSFXDir, true);
				}
				catch (Exception ex)
                {
					logger.ErrorFormat("Error cleaning up the extract folder {0}, ex='{1}' ", extractSFXDir, ex.Message);
				}
		}


		/// <summary>
		/// Read by isStepFinished during LaunchTormera; once set, it is never reset to false.
		/// </summary>
		volatile bool tormeraIsReady = false;    // set from other thread when communication with Tormera is established

		public void startTormeraClientCommunication()
        {
			Task.Factory.StartNew(() =>
			{
				PipeSecurity pipeSecurity = new PipeSecurity();
				// The Everyone group is found by its well-known SID and translated to an account
				// name.
				IdentityReference everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
				// Allow Everyone read and write access to the pipe.
				pipeSecurity.SetAccessRule(new PipeAccessRule(everyone, PipeAccessRights.ReadWrite, AccessControlType.Allow));

				// One server instance in message mode; WaitForConnection blocks this task until
				// the started app connects, and until then the LaunchTormera step cannot finish
				// while the app is alive.
				using (var namedPipe = new NamedPipeServerStream(@"SoltaTixNamedPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Message,
									  PipeOptions.WriteThrough, 1024, 1024, pipeSecurity))
				{
					try
					{
						logger.Info("SoltaTixNamedPipe: wait for connection...");
						namedPipe.WaitForConnection();
						logger.Info("SoltaTixNamedPipe: ... connected");

						using (var sr = new StreamReader(namedPipe))
						{
							while (true)
                            {
								// Each non-blank line other than READY becomes the step text shown
								// during LaunchTormera, through the lock-guarded setter.
								string line = sr.ReadLine();
								if (line == null)
								{
									logger.Info("Tormera closed the pipe, will close myself.");
									break;
								}
								else if (line == "READY")
								{
									logger.Info("Tormera said it is READY, will close myself.");
									break;
								}
								else if (!string.IsNullOrWhiteSpace(line))
								{
									logger.Info("Tormera said: " + line);
									CurrentStepInfo = line;
								}
							}
						}				
					}
					catch (IOException e)
					{
						logger.Error("Error communicating with Tormera: " + e.Message);
					}
					// Set however the loop ended, including on a closed pipe or an IOException, so
					// the launch step does not wait forever after a broken connection.
					tormeraIsReady = true;
				}
			});
        }
	}
}
