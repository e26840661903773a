/*
 * Shows the first installer window, where the user picks the installation folder and language and
 * accepts or cancels. The constructor fills the product name parts, colours and background from
 * ViewDependentData and builds the language list before attaching change handlers. Install checks
 * the folder and then passes it to iceApp.setMainPageData and closes with DialogResult true;
 * Cancel closes with false. With Ctrl, Alt and Shift held, either button opens InstallationFailed
 * instead.
 */
using SoltaTixManaged;using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace SoltaTix
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Window
    {
        private SoltaTixManaged.CiceApp iceApp;
        /// <summary>
        /// An instance field initialised to true, so the caption block in the constructor runs for
        /// every new MainPage.
        /// </summary>
        private bool firstTime = true;

        public MainPage(SoltaTixManaged.CiceApp iceApp, Dictionary<string, string> allLanguages)
        {
            InitializeComponent();

            this.iceApp = iceApp;
			textAppName_1.Text = ViewDependentData.Instance.ProductName_Part1;
			textAppName_2.Text = ViewDependentData.Instance.ProductName_Part2;
			textAppName_3.Text = ViewDependentData.Instance.ProductName_Part3;

			// Only an empty ChooseFolderText replaces the label with this resource string;
			// otherwise textBlockChooseFolder is left as it is.
			if (string.IsNullOrEmpty(ViewDependentData.Instance.ProductName_ChooseFolderText))
				textBlockChooseFolder.Text = SoltaTix.getStringResource("String_installWizard_ChooseFolder_v2023");

			if (firstTime)
			{
				firstTime = false;
				// Stores localized MSI message-box captions in ManagedData for later use with MSI
				// error dialogs.
				ManagedData.g_MSIMessageCaption_FatalError = SoltaTix.getStringResource("MSIErrorDialogTitle_FatalError");
				ManagedData.g_MSIMessageCaption_Error = SoltaTix.getStringResource("MSIErrorDialogTitle_Error");
				ManagedData.g_MSIMessageCaption_Warning = SoltaTix.getStringResource("MSIErrorDialogTitle_Warning");
			}

			installationFolderTextBox.Text = iceApp.getInstallDir();
			// Subscribed after the initial Text is set, so filling the box here does not run the
			// handler.
			installationFolderTextBox.TextChanged += InstallationFolderTextBox_TextChanged;


			// Index of the item whose key equals the current language, or 0 if none matches, for
			// example the third of three languages gives Count - 1 = 2.
			int defaultLanguageIndex = 0;
			foreach (var language in allLanguages)
            {
				languageComboBox.Items.Add(new ComboBoxItem { Content = language.Value, Tag = language.Key });
				if (language.Key == SoltaTix.CurrentLanguage)
					defaultLanguageIndex = languageComboBox.Items.Count - 1;
			}

			languageComboBox.SelectedIndex = defaultLanguageIndex;
			// Attached after SelectedIndex is set, so the initial selection does not call
			// changeLanguage.
			languageComboBox.SelectionChanged += languageComboBox_SelectionChanged;

			// set Install button's click handler on Return key pressed
			this.KeyDown += MainPage_KeyDown;


			string resName = ViewDependentData.Instance.ProductName_2_BrushResId;
			if (string.IsNullOrEmpty(resName))
				resName = "Brush_installWizard_header_foreground";
			// The resource is used only if it exists; a resource that is not a Brush gives null
			// through the as cast.
			if (this.Resources.Contains(resName))
				this.textAppName_2.Foreground = this.Resources[resName] as Brush;

			if (this.Resources.Contains(ViewDependentData.Instance.MainBrushResId))
				this.installWizard_mainPanel.Background = this.Resources[ViewDependentData.Instance.MainBrushResId] as ImageBrush;

			if (ConfigFile.Instance.IsVelmeDexPartner)
			{
				tormeraLogoInHeader.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Passes null arguments; buttonInstall_Click does not use them.
		/// </summary>
		private void MainPage_KeyDown(object sender, KeyEventArgs e)
		{
			// Return does what the Install button does, only while the button is enabled.
			if (e.Key == Key.Return && buttonInstall.IsEnabled)
				buttonInstall_Click(null, null);
        }

		private void InstallationFolderTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Install stays disabled while the folder box is empty or whitespace.
			this.buttonInstall.IsEnabled = !string.IsNullOrWhiteSpace(installationFolderTextBox.Text);
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			EulaDialog eulaDialog = new EulaDialog();
			eulaDialog.Owner = this;
			eulaDialog.Title = this.Title;
			eulaDialog.ShowDialog();
		}

		private void languageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SoltaTix.changeLanguage((languageComboBox.SelectedItem as ComboBoxItem).Tag.ToString());
		}

		/// <summary>
		/// The trimmed current text is the starting folder and this window's handle is the owner;
		/// an empty result, such as after cancelling, leaves the box unchanged.
		/// </summary>
		private void browseButton_Click(object sender, RoutedEventArgs e)
		{
			string selectedPath = iceApp.browseFolder(
				installationFolderTextBox.Text.Trim(),
				new WindowInteropHelper(this).Handle,
				SoltaTix.getStringResource("BrowseFolderDialog_Title"),
				string.Format(SoltaTix.getStringResource("BrowseFolderDialog_Description"), ViewDependentData.Instance.ProductName));
			if (!string.IsNullOrWhiteSpace(selectedPath))
			{
				installationFolderTextBox.Text = selectedPath.Trim();
			}
		}

		private void buttonInstall_Click(object sender, RoutedEventArgs e)
		{
			if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift))
				new InstallationFailed(this, false).ShowDialog();
			else
			{
				if (olderInstallationInSameFolder())
					MessageBox.Show(string.Format(SoltaTix.getStringResource("ErrorMessage_OlderInstallationInSameFolder"), ViewDependentData.Instance.ProductName),
									this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				else
					saveUserDataAndCloseDialog();
			}
		}
		
		/// <summary>
		/// Returns true only when the folder exists and already contains a de-DE subfolder.
		/// </summary>
		bool olderInstallationInSameFolder()
        {
			string installFolder = installationFolderTextBox.Text.Trim();
			if (System.IO.Directory.Exists(installFolder))
            {
				// check for a de-DE folder (not only for Tormera!)
				if (System.IO.Directory.Exists(System.IO.Path.Combine(installFolder, "de-DE")))
					return true;
			}
			return false;
        }

        /// <summary>
        /// The folder is trimmed before it is stored, and setting DialogResult closes the window
        /// opened with ShowDialog.
        /// </summary>
        void saveUserDataAndCloseDialog()
        {
			iceApp.setMainPageData(installationFolderTextBox.Text.Trim());
			DialogResult = true;
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift))
				new InstallationFailed(this, true).ShowDialog();
			else
				DialogResult = false;
		}
	}
}
