/*
 * Runs a WPF progress window over an InstallerSteps sequence. The constructor sets branding text
 * and brushes, then pairs each InstallStep with a percentage and a display string. On Loaded the
 * window centres itself on its owner and queues startInstallation. That method starts a
 * DispatcherTimer whose ticks drive installerSteps.onTimerTick and copy its step text, percentage
 * and cancel state into the controls. InstallerSteps ends the run through actionExitInstaller,
 * which is exitSetup here; it stops the timer, records exitCode, shows any error and closes the
 * dialog. runInstallerStepSilently runs the same polling loop without UI and reports progress to
 * the registry instead.
 */
using SoltaTixManaged;
using Microsoft.Win32;
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SoltaTix
{
	public partial class ProgressDialog : Window
	{
		private Window mainPage;
		private InstallerSteps installerSteps;
		private CiceApp iceApp;

		public ProgressDialog(Window mainPage, InstallerSteps installerSteps, CiceApp iceApp)
		{
			InitializeComponent();
			this.installerSteps = installerSteps;
			this.mainPage = mainPage;
			this.iceApp = iceApp;
			this.Title = SoltaTix.Title;
			this.Icon = SoltaTix.Icon;
			// Without an owner there is nothing to centre on, so the screen is used; with one,
			// ProgressDialog_Loaded also sets the position by hand.
			this.WindowStartupLocation = mainPage != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
			Loaded += ProgressDialog_Loaded;

			// The background is set only when the progress background brush exists.
			if (Resources.Contains(ViewDependentData.Instance.ProgressBgBrushResId))
			{
				this.installProgress_mainPanel.Background = Resources[ViewDependentData.Instance.ProgressBgBrushResId] as ImageBrush;
			}

			this.textAppName_1.Text = ViewDependentData.Instance.ProductName_Part1;
			this.textAppName_2.Text = ViewDependentData.Instance.ProductName_Part2;
			this.textAppName_3.Text = ViewDependentData.Instance.ProductName_Part3;

			string productNamePart2BrushResId = ViewDependentData.Instance.ProductName_2_BrushResId;
			if (string.IsNullOrEmpty(productNamePart2BrushResId))
				productNamePart2BrushResId = "Brush_installWizard_body_content_foreground";
			if (Resources.Contains(productNamePart2BrushResId))
				this.textAppName_2.Foreground = Resources[productNamePart2BrushResId] as Brush;

			this.textBlockProgressStep.Text = string.Empty;
			// Each step is paired with a rising percentage and a text; for example, the MSI step
			// is paired with 85 and launching Tormera with 100.
			installerSteps.setStepDisplayTextAndProgress(InstallStep.DownloadSetupArchive, 20, SoltaTix.getStringResource("String_ProgressStep_DownloadSetupArchive"));
			installerSteps.setStepDisplayTextAndProgress(InstallStep.UnpackSetupArchive, 30, SoltaTix.getStringResource("String_ProgressStep_UnpackSetupArchive"));
			installerSteps.setStepDisplayTextAndProgress(InstallStep.UpdateMsiFile, 33, SoltaTix.getStringResource("String_ProgressStep_UpdatePropertiesFromMsi"));
			installerSteps.setStepDisplayTextAndProgress(InstallStep.RunVCRedistInstaller_x86, 42, SoltaTix.getStringResource("String_ProgressStep_InstallVCRedist"));
			installerSteps.setStepDisplayTextAndProgress(InstallStep.RunVCRedistInstaller_x64, 45, SoltaTix.getStringResource("String_ProgressStep_InstallVCRedist"));
			installerSteps.setStepDisplayTextAndProgress(InstallStep.RunNetCoreInstaller, 50, SoltaTix.getStringResource("String_ProgressStep_InstallNetCoreRuntime"));
			installerSteps.setStepDisplayTextAndProgress(InstallStep.MSI, 85, SoltaTix.getStringResource("String_ProgressStep_RunMSI"));
			installerSteps.setStepDisplayTextAndProgress(InstallStep.LaunchTormera, 100, SoltaTix.getStringResource("String_ProgressStep_StartTormera"));
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			// Pressing the left button anywhere on the window lets the user drag it.
			this.DragMove();
		}

		private void ProgressDialog_Loaded(object sender, RoutedEventArgs e)
		{
			if (mainPage != null)
			{
				// Runs after layout, so ActualWidth is known; for example, an owner at Left 100
				// and Width 800 with a dialog 400 wide gives Left = 100 + (800 − 400) / 2 = 300.
				this.Left = mainPage.Left + (mainPage.Width - this.ActualWidth) / 2;
				this.Top = mainPage.Top + (mainPage.Height - this.ActualHeight) / 2;
			}

			// Queued rather than called directly, so the timer starts after the Loaded handler has
			// returned.
			this.Dispatcher.BeginInvoke(new Action(startInstallation));
		}

		/// <summary>
		/// Volatile, so the polling loop sees the write made by exitSilentInstaller even when that
		/// write comes from another thread.
		/// </summary>
		private volatile bool silentInstallerIsRunning = true;
		/// <summary>
		/// Blocks the calling thread, calling onTimerTick every TIMER_TICK milliseconds until
		/// actionExitInstaller clears the running flag; on ticks that return true it writes the
		/// step text and a value such as "85%" to HKCU\Software\Tormera. If the key cannot be
		/// opened, regKey is null and the writes are skipped.
		/// </summary>
		public void runInstallerStepSilently(InstallerSteps installerSteps)
		{
			var regKey = Registry.CurrentUser.OpenSubKey("Software\\Tormera", true);
			
			installerSteps.actionExitInstaller = exitSilentInstaller;
			while (silentInstallerIsRunning)
			{
				if (installerSteps.onTimerTick())
				{
					// Registry write errors are ignored so that reporting can never stop the
					// install loop.
					try 
					{
						regKey?.SetValue("SilentInstaller_CurrentStepInfo", installerSteps.CurrentStepInfo + " " + installerSteps.CurrentStepAdditionalInfo);
						regKey?.SetValue("SilentInstaller_Percentage", string.Format("{0}%", installerSteps.CurrentProgressPercentage));
					}
					catch(Exception){}
				}
				Thread.Sleep(InstallerSteps.TIMER_TICK);
			}
			regKey?.Dispose();
		}

		private void exitSilentInstaller(ExitReason reason)
		{
			// exitCode is set before the flag is cleared, so it is already in place once the loop
			// ends.
			exitCode = reason;
			silentInstallerIsRunning = false;
		}

		/// <summary>
		/// A DispatcherTimer ticks on the UI thread, so Timer_Tick can update controls directly.
		/// </summary>
		DispatcherTimer timer = new DispatcherTimer();
		private void startInstallation()
		{
			installerSteps.actionExitInstaller = exitSetup;

			progressBar.Value = 0;
			timer.Interval = TimeSpan.FromMilliseconds(InstallerSteps.TIMER_TICK);
			timer.Tick += Timer_Tick;
			timer.Start();
		}

		/// <summary>
		/// Re-entry guard: a tick that arrives while an earlier one is still inside onTimerTick
		/// returns without doing anything.
		/// </summary>
		private bool timeTickInProgress;
		void Timer_Tick(object sender, EventArgs e)
		{
			if (timeTickInProgress)
				return;
			timeTickInProgress = true;

			// Controls are refreshed only on ticks where onTimerTick returns true.
			if (installerSteps.onTimerTick())
			{
				if (string.IsNullOrEmpty(installerSteps.CurrentStepAdditionalInfo))
					textBlockProgressStep.Text = installerSteps.CurrentStepInfo;
				else
				{
					textBlockProgressStep.Text = installerSteps.CurrentStepInfo + " " + installerSteps.CurrentStepAdditionalInfo;
				}
				progressBar.Value = installerSteps.CurrentProgressPercentage;
				// The Cancel button follows IsCancelEnabled on every refresh; this also re-enables
				// it after cancelButton_Click turns it off.
				this.buttonCancel.IsEnabled = installerSteps.IsCancelEnabled;
			}

			timeTickInProgress = false;
		}

		void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.buttonCancel.IsEnabled = false;//would be enable from the next tick
			installerSteps.cancelInstaller();
		}

		//exit reason ...
		public ExitReason exitCode { get; private set; }

		/// <summary>
		/// Stops the timer first so that no ticks run while a modal message is open. Reasons not
		/// listed in the switch close the dialog without a message. DialogResult is true for every
		/// reason, so callers must read exitCode to learn the outcome.
		/// </summary>
		private void exitSetup(ExitReason reason)
		{
			timer.Stop();
			exitCode = reason;
			switch (reason)
			{
				case ExitReason.CannotDownloadArchive:
					MessageBox.Show(SoltaTix.getStringResource("ErrorMessage_InstallerDownloadFailed"), Title, MessageBoxButton.OK, MessageBoxImage.Error);
					break;
				case ExitReason.InternalCodeError:
					MessageBox.Show(SoltaTix.getStringResource("ErrorMessage_InstallationFailed"), Title, MessageBoxButton.OK, MessageBoxImage.Error);
					break;
				case ExitReason.MSIError:
					// The failure dialog is owned by this window and shown modally before the
					// progress dialog closes.
					var installationFailed = new InstallationFailed(this, ConfigFile.Instance.IsUpdateInstallation);
					installationFailed.ShowDialog();
					break;
			}
			this.DialogResult = true;
		}
	}
}
