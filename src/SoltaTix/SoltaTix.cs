/*
 * Runs a WPF setup program. Main sets up file logging through SoltaTixLoggerManager, then run
 * reads SoltaTix.ini into the ConfigFile singleton, parses the command line, checks for a running
 * MSI or an already running copy of the product, and drives the welcome page and progress dialog.
 * Progress and errors go both to local timestamped log files and, through InstallerLoggingAPI, to
 * a background thread that posts each message to the server in queue order. ConfigFile,
 * LanguageSupport and ManagedData hold the shared state that the other classes read, so run fills
 * them before any dialog or installer step is created. InstallationFailed is a small dialog that
 * shows localized failure text and opens a help page.
 */
using TormeraComponents;
using TormeraCommon.Base;
using TormeraComponents.TormeraServerAPI;
using BelsaTra.Utils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using ManagedInterfaces;
using RSLogger;
using WebView2Installer;

namespace SoltaTix
{
    /// <summary>
    /// File-backed logger: each instance owns one log file for the whole run and appends one line
    /// to it per call.
    /// </summary>
    class SoltaTixLogger : IRSLogger
    {
        private String logFilePath;

        public SoltaTixLogger(String logFilePath)
        {
            this.logFilePath = logFilePath;
            // Creates the file, or empties it if it exists, at startup; a failure here is
            // swallowed, and later writes then fail silently in their own catch.
            try { File.Create(logFilePath).Close(); }
            catch { }
        }

        public override bool IsFatalEnabled
        {
            get { return true; }
        }

        public override bool IsErrorEnabled
        {
            get { return true; }
        }

        public override bool IsWarnEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Info is the only level reported as disabled; the other four report enabled.
        /// </summary>
        public override bool IsInfoEnabled
        {
            get { return false; }
        }

        public override bool IsDebugEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Each line holds a millisecond timestamp, the level name, the formatted message and the
        /// exception's Message (or nothing), ended by CRLF; the lock serializes appends from
        /// several threads in this process.
        /// </summary>
        public override void WriteFormat(LogLevels level, Exception ex, String format, params object[] args)
        {
            string message = String.Format(format, args);
            lock (this)
            {
                try { File.AppendAllText(logFilePath, String.Format("{0} {1} {2} {3}\r\n", DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff"), level, message, ex != null ? ex.Message : "")); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Hands out two loggers: the name in mainLoggerName gets the *_setup.txt logger, and any other
    /// name gets the shared *_setupCommon.txt logger. Both are created in Initialize, so GetLogger
    /// returns null before Initialize runs.
    /// </summary>
    class SoltaTixLoggerManager : ILogManager
    {
        private SoltaTixLogger loggerMain;
        private SoltaTixLogger loggerCommon;

        public const string mainLoggerName = "SoltaTix";

        IRSLogger ILogManager.GetLogger(string name)
        {
            if (name == mainLoggerName)
                return loggerMain;

            else
                return loggerCommon;
        }

        /// <summary>
        /// Lookups by type always go to the main logger.
        /// </summary>
        IRSLogger ILogManager.GetLogger(Type type)
        {
            return loggerMain;
        }

        void ILogManager.Initialize(String configName)
        {
            String folder = GlobalUtils.GetSetupLogsFolder();

            // Keeps the folder bounded: once it holds more than 15 files, the oldest setup, common
            // and msi log are each deleted, one of each per start. If one delete throws, the rest
            // of that batch is skipped.
            if (Directory.GetFiles(folder).Length > 15)
            {
                try
                {
                    File.Delete(GlobalUtils.GetOldestFile(folder, "Log*_setup.txt"));
                    File.Delete(GlobalUtils.GetOldestFile(folder, "Log*_setupCommon.txt"));
                    File.Delete(GlobalUtils.GetOldestFile(folder, "Log*_msi.txt"));
                }
                catch { }
            }

            // create the new setup log
            loggerMain = new SoltaTixLogger(Path.Combine(folder, "Log_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + "_setup.txt"));
            // Both names use a timestamp with one-second resolution, so two starts within the same
            // second reuse the same files, which the logger constructor then empties.
            loggerCommon = new SoltaTixLogger(Path.Combine(folder, "Log_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + "_setupCommon.txt"));
        }

        /// <summary>
        /// Computes a new timestamp on each call, so the msi log name matches the setup logs only
        /// when it is called within the same second; run calls it once when it creates the CiceApp.
        /// </summary>
        public static string GetMsiFilePath()
        {
            return Path.Combine(GlobalUtils.GetSetupLogsFolder(), "Log_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + "_msi.txt");
        }

        /// <summary>
        /// Flushing and shutdown need no work because every write opens the file, appends and
        /// closes it.
        /// </summary>
        void ILogManager.SetImmediateFlush(bool value) { }

        void ILogManager.Shutdown() { }
    }


	/// <summary>
	/// Besides being the WPF application, this object serves as the setup's logging sink: run
	/// registers it in ManagedData as both the local logger and the server log API.
	/// </summary>
	public class SoltaTix : System.Windows.Application, ISetupLogger, ILoggingAPI
	{
        //make static to access it from setupProcess
        public static String Title { get; private set; } = String.Empty;
        /// <summary>
        /// Set by run once the view is known; it stays null until then.
        /// </summary>
        public static ImageSource Icon { get; private set; } = null;

        /// <summary>
        /// Special window handle that makes SendNotifyMessage deliver to every top-level window.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;

        private IRSLogger logger;

        /// <summary>
        /// Returns a system-wide message number for a string, the same in every process that
        /// registers that string, so the exit broadcast reaches listeners that know only the name.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// Sends without waiting for windows on other threads to process the message.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendNotifyMessage", CharSet = CharSet.Auto)]
        public static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// WPF dialogs require the single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            System.Threading.Thread.CurrentThread.Name = "UI";

            SoltaTix application = new SoltaTix();
            // Explicit shutdown keeps WPF from ending the application when the welcome dialog, the
            // first window, closes; the process ends only through the Shutdown call below.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // This must run before run, which fetches the main logger from this manager.
            RSLogManager.Initialize<SoltaTixLoggerManager>(SoltaTixLoggerManager.mainLoggerName);

            ExitReason exitCode = application.run();
            int uiExitCode = (int)exitCode;
            // Only the process exit code is remapped; run has already logged the real reason
            // locally and sent it to the server.
            if (exitCode == ExitReason.CannotDownloadArchive ||
                exitCode == ExitReason.NextViewNotSupported ||
                exitCode == ExitReason.NoDownloadLinkFound ||
                exitCode == ExitReason.InstallerRunningTooLong)
            {
                //this error code indicates the we have to install the 2nd setup
                //and want to prevent autoupdate from installing anything for this product
                uiExitCode = (int)ExitReason.Success;
            }

            application.Shutdown(uiExitCode);
        }

        //start the setup
        public ExitReason run()
        {
            // Registers this object as the global logger before anything else can log through
            // ManagedData.
            logger = RSLogManager.GetLogger(SoltaTixLoggerManager.mainLoggerName);
            ManagedData.g_localLogger = this;
            ManagedData.g_serverLogAPI = this;
            TormeraComponents.Json.Instance = fastJSON.JSON.Instance;

            RSRegistryKeyFixer.applyWriteAccessForEveryoneinHklm("Software\\Tormera", logger);

            String appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The ini is read from the executable's folder; loadConfigFile throws if the file is
            // missing, which ends run before any UI appears.
            ConfigFile.Instance.loadConfigFile(Path.Combine(appPath, "SoltaTix.ini"));

            // build a dictionary of the available languages and their corresponding display names
            var availableLanguages = LanguageSupport.Languages.ToDictionary(lang => lang, lang => LocalizedLanguages.GetDisplayName(lang));

            // check whether the language passed to us over command line is supported
            // if a language is not supported, default to English
            if (!availableLanguages.ContainsKey(CurrentLanguage))
                CurrentLanguage = "en";

            // The msi log file name is fixed here, once per run.
            SoltaTixManaged.CiceApp iceControl = new SoltaTixManaged.CiceApp(SoltaTixLoggerManager.GetMsiFilePath());
            // Starts the background poster. Every InstallerLoggingAPI message after this is queued
            // for it, and the CiceApp passed here supplies the machine id in each message.
            InstallerLoggingAPI.startLogger(iceControl);

            Boolean autoupdateMode = false;
            Boolean showWelcomePage = true;
            Boolean showProgressWindow = true;
            Boolean showUiAndPopups = true;
            String broadcastExitMessage = null;
            String[] args = Environment.GetCommandLineArgs();
            logger.Info("Command line: " + String.Join(" ", args));

            // args[0] is the executable path, so the form 'update <view> <folder>' needs at least
            // four entries; a view number that fails to parse leaves preInstalledView at 0.
            if (args.Length >= 4 && args[1] == "update")
            {
                autoupdateMode = true;
                showWelcomePage = false;
                int preInstalledView = 0;
                Int32.TryParse(args[2], out preInstalledView);
                iceControl.setUpdateInstallationFolder(args[3]);
                ConfigFile.Instance.IsUpdateInstallation = true;
                ConfigFile.Instance.setPreInstalledView(preInstalledView);
            }
            else if (args.Length == 2 && String.Compare(args[1], "silent", true) == 0)
            {
                // The silent form only matches when 'silent' is the single argument, in any letter
                // case; it turns off the welcome page, the progress window and message boxes.
                showWelcomePage = showProgressWindow = showUiAndPopups = false;
            }
            else
            {
                //parse parameters
                for (int parameterIndex = 1; parameterIndex < args.Length; parameterIndex++)
                {
                    string parameter = args[parameterIndex];

                    // Flags are matched case-insensitively and unknown arguments are ignored.
                    if (String.Compare(parameter, "useEllemexLicense", true) == 0)
                        InstallerSteps.useEllemexLicense = true;

                    else if (String.Compare(parameter, "noWelcomePage", true) == 0)
                        showWelcomePage = false;

                    else if (String.Compare(parameter, "noProgressDialog", true) == 0)
                        showProgressWindow = false;

                    else if (parameter.StartsWith("broadcastExitMessage"))
                    {
                        // broadcastExitMessage=Name is matched case-sensitively. A bare
                        // 'broadcastExitMessage' or a value containing another '=' does not give
                        // exactly two parts and is ignored. An empty value passes here but is
                        // skipped at the broadcast.
                        string[] split = parameter.Split('=');
                        if (split.Length == 2)
                            broadcastExitMessage = split[1];
                    }
                }
            }

            // Enables TLS 1.0, 1.1 and 1.2 for all later .NET HTTP calls in the process; it is set
            // before the discovery setup and session login below.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            InstallerSession session = new InstallerSession(iceControl);

            DiscoveryAPI.InitializeDiscoveryAPI("xx.discovery.vendor.example", String.Empty, true);

            session.firstLogin(false);


            // initialize the global ViewDependentData singleton
            ViewDependentData.createInstance(ConfigFile.Instance);
            // An update keeps the folder passed on the command line; only fresh installs take the
            // view's default folder.
            if (!autoupdateMode)
            {
                iceControl.setDefaultInstallationFolder(ViewDependentData.Instance.DefaultInstallFolder);
            }

            // check if this is a full release with the setup archive bundled or not
            String nonNetUpdateSetupPath = Path.Combine(appPath, "SoltaTixArchive.exe");
            // A bundled archive next to the executable marks a full release; InstallerSteps
            // receives both the path and this flag.
            bool isFullRelease = File.Exists(nonNetUpdateSetupPath);

            // This is the first message sent to the server queue as well as to the local log.
            reportInfo("Init: system language is '" + CurrentLanguage + "'" + (autoupdateMode ? ", auto-update" : String.Empty) + (isFullRelease ? ", full installer" : String.Empty));

            // load string resources
            loadStringResources();

            // set window title
            Title = String.Format(getStringResource("String_allDialogsTitle"), ViewDependentData.Instance.ProductName);

            // set window icon
            String iconFilename = ConfigFile.Instance.IsVelmeDexPartner ? "VelmeDex.ico" : ConfigFile.Instance.ViewNameInIniFile + ".ico";
            // The icon name uses the view name after loadConfigFile's fallback, so with no known
            // view in the ini it is TormeraOne.ico; IsVelmeDexPartner overrides it with
            // VelmeDex.ico.
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Resources/Icons/" + iconFilename, UriKind.Absolute));

            ExitReason exitCode = ExitReason.Success;

            // check if an MSI Setup is currently running
            if (iceControl.isAnotherMSIInProgress())
            {
                // In silent mode the conflict shows up only in the exit code.
                if (showUiAndPopups)
                {
                    string msg = String.Format(getStringResource("ErrorMessage_AnotherMSIInProgress"), ViewDependentData.Instance.ProductName);
                    MessageBox.Show(msg, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                exitCode = ExitReason.AnotherMSIInProgress;
            }
            // check if the same Tormera product is still running
            else if (!autoupdateMode)
            {
                // Loops until the product mutex is acquired: each failed attempt asks the user to
                // close the running copy, and a refusal, or silent mode, ends with
                // SameApplicationIsStillRunning. Auto-update mode skips this check entirely.
                while (!iceControl.acquireProductMutex((int)ConfigFile.Instance.TormeraView))
                {
                    if (!showUiAndPopups || !iceControl.askUserToExitRunningApp(getStringResource("ErrorMessage_ProductIsAlreadyRunning"), Title))
                    {
                        exitCode = ExitReason.SameApplicationIsStillRunning;
                        break;
                    }
                }
            }

            // proceed with installation if all previous checks have succeeded
            if (exitCode == ExitReason.Success)
            {
                bool startInstaller = true;
                MainPage mainPage = null;
                if (showWelcomePage)
                {
                    // mainPage stays null when the welcome page is skipped and is passed to the
                    // progress dialog as is.
                    mainPage = new MainPage(iceControl, availableLanguages);
                    mainPage.Title = Title;
                    mainPage.Icon = Icon;
                    // A dialog closed without a result counts as a refusal and leads to Canceled.
                    startInstaller = mainPage.ShowDialog().GetValueOrDefault(false);
                }

                if (startInstaller)
                {
                    // create installation steps
                    InstallerSteps installerSteps = new InstallerSteps(iceControl, appPath, nonNetUpdateSetupPath, isFullRelease, this);

                    // start progress dialog
                    ProgressDialog progressWindow = new ProgressDialog(mainPage, installerSteps, iceControl);
                    // With the window shown, ShowDialog blocks until the steps end; otherwise the
                    // steps run without the window, and the window object still supplies exitCode
                    // afterwards.
                    if (showProgressWindow)
                        progressWindow.ShowDialog();
                    else
                        progressWindow.runInstallerStepSilently(installerSteps);

                    installerSteps.cleanup();
                    exitCode = progressWindow.exitCode;
                }
                else
                    exitCode = ExitReason.Canceled;
            }

            // The exit message is queued before endLogger's stop marker, so the thread posts it
            // before ending.
            InstallerLoggingAPI.onInstallerEnded(exitCode);
            // endLogger waits at most one second, so a slow post does not hold up shutdown;
            // anything still unsent is lost when the background thread ends with the process.
            if (!InstallerLoggingAPI.endLogger())
                logger.Error("InstallerLoggingAPI thread didn't close in 1 second, will close the installer anyway");
            session.CloseTormeraSessions();
            iceControl.Dispose();

            // Notifies any window listening for the named message that setup has finished; the
            // call does not wait for receivers.
            if (!String.IsNullOrEmpty(broadcastExitMessage))
            {
                uint winMessage = RegisterWindowMessage(broadcastExitMessage);
                SendNotifyMessage((IntPtr)HWND_BROADCAST, winMessage, IntPtr.Zero, IntPtr.Zero);
            }

            logger.Info(String.Format("Exit with error code {0} ({1})", exitCode, (int)exitCode));

            return exitCode;
        }

        /// <summary>
        /// Used by other components through ManagedData: it logs locally and also queues the text
        /// for the server.
        /// </summary>
        public virtual void reportError(String message)
        {
            logger.Error(message);
            InstallerLoggingAPI.logError(message);
        }

        public virtual void reportInfo(String message)
        {
            logger.Info(message);
            InstallerLoggingAPI.logInfo(message);
        }

        /// <summary>
        /// ISetupLogger calls write only to the local file, never to the server.
        /// </summary>
        void ISetupLogger.logError(String text)
        {
            logger.Error(text);
        }

        void ISetupLogger.logInfo(String text)
        {
            logger.Info(text);
        }

        //language tools

        public static String CurrentLanguage
        {
            // Backed by LanguageSupport's static state, so a change here is seen by every caller
            // of LanguageSupport.
            get { return BelsaTra.Utils.LanguageSupport.CurrentLanguage; }
            private set { BelsaTra.Utils.LanguageSupport.CurrentLanguage = value; }
        }

        public static string getStringResource(String key)
        {
            return BelsaTra.Utils.LanguageSupport.getStringResource(key);
        }

        private static void loadStringResources()
        {
            BelsaTra.Utils.LanguageSupport.loadStringResources("SoltaTix", "SoltaTixStrings.xaml");
        }

        /// <summary>
        /// Reloads the string resources right after switching so that later lookups use the new
        /// language.
        /// </summary>
        public static void changeLanguage(string language)
        {
            CurrentLanguage = language;
            loadStringResources();
        }
    }

	/// <summary>
	/// Process-wide settings read from SoltaTix.ini; each property keeps its default for any key
	/// the file omits.
	/// </summary>
	public class ConfigFile
    {
        //keys
        public const String KEY_TORMERA_VIEW = "TormeraView";
        public const String KEY_LICENSE = "License";
        public const String KEY_PARTNER_ID = "PartnerID";
        public const String KEY_AFFILIATE_ID = "AffiliateID";
        public const String KEY_VERSION = "Version";
        public const String KEY_FREE_FOR_ACCOUNT = "FreeForAccount";
        public const String KEY_PRODUCT_ACTIVATION_DIALOG_NEEDED = "ProductActivationDialogNeeded";
        public const String KEY_PRODUCT_ASK_NAME_AT_ACTIVATION = "AskNameAtActivation";
        public const String KEY_PRODUCT_LOGIN_AT_ACTIVATION_IS_OPTIONAL = "LoginAtActivationIsOptional";


        // a singleton
        static public ConfigFile Instance { get; } = new ConfigFile();
        public Boolean IsUpdateInstallation;
        /// <summary>
        /// True only for the exact PartnerId string "61000".
        /// </summary>
        public Boolean IsVelmeDexPartner { get => PartnerId == "61000"; }


        public String AffiliateId { get; set; } = "0";
        public String PartnerId { get; set; } = "0";
        public String ProductVersion { get; set; } = "0.0.0.0"; // product version to install
        public String InstallerVersion { get; set; } = "0.0.0.0"; // version of the cloud installer
        /// <summary>
        /// Starts as Invalid, but loadConfigFile never leaves it Invalid.
        /// </summary>
        public TormeraViewType TormeraView { get; private set; } = TormeraViewType.Invalid;
        public String ViewNameInIniFile { get; private set; } = String.Empty; // for .ini internal usage
        public String License { get; set; } = String.Empty;
        public Boolean IsFreeForAccount { get; set; } = false;

        public bool IsProductActivationDialogNeeded { get; set; } = false;
        public bool AskNameAtProductActivation { get; set; } = false;
        public bool LoginAtActivationIsOptional { get; set; } = false;


        /// <summary>
        /// Maps ini view names to view types. Both TormeraOne and VelmeDex map to TormeraOne, and
        /// any other name, matched case-sensitively, gives Invalid.
        /// </summary>
        private TormeraViewType getViewIdFromViewName(String viewName)
        {
            if (viewName == "TormeraOne") return TormeraViewType.TormeraOne;
            if (viewName == "VelmeDex") return TormeraViewType.TormeraOne;
            if (viewName == "TormeraRadio") return TormeraViewType.TormeraRadio;
            if (viewName == "TormeraMovie") return TormeraViewType.TormeraMovie;
            if (viewName == "TormeraMusic") return TormeraViewType.TormeraMusic;
            if (viewName == "TormeraVision") return TormeraViewType.TormeraVision;
            if (viewName == "MusicRecorder") return TormeraViewType.MusicRecorder;
            if (viewName == "TormeraTVRecorder") return TormeraViewType.TormeraTVRecorder;
            if (viewName == "MusicEdition") return TormeraViewType.MusicEdition;
            if (viewName == "TormeraZalneTia") return TormeraViewType.TormeraZalneTia;
            if (viewName == "RadioEdition") return TormeraViewType.RadioEdition;
            if (viewName == "VisionEdition") return TormeraViewType.VisionEdition;
            if (viewName == "TormeraOneEdition") return TormeraViewType.TormeraOneEdition;
            if (viewName == "TormeraPlay") return TormeraViewType.TormeraPlay;

            return TormeraViewType.Invalid;
        }

        /// <summary>
        /// Reverse mapping used after a view change; an unlisted type yields an empty string.
        /// </summary>
        private String getViewNameFromViewId(TormeraViewType view)
        {
            switch (view)
            {
                case TormeraViewType.TormeraOne: return "TormeraOne";
                case TormeraViewType.TormeraRadio: return "TormeraRadio";
                case TormeraViewType.TormeraMovie: return "TormeraMovie";
                case TormeraViewType.TormeraMusic: return "TormeraMusic";
                case TormeraViewType.TormeraVision: return "TormeraVision";
                case TormeraViewType.MusicRecorder: return "MusicRecorder";
                case TormeraViewType.TormeraTVRecorder: return "TormeraTVRecorder";
                case TormeraViewType.MusicEdition: return "MusicEdition";
                case TormeraViewType.TormeraZalneTia: return "TormeraZalneTia";
                case TormeraViewType.RadioEdition: return "RadioEdition";
                case TormeraViewType.VisionEdition: return "VisionEdition";
                case TormeraViewType.TormeraOneEdition: return "TormeraOneEdition";
                case TormeraViewType.TormeraPlay: return "TormeraPlay";
                default: return "";
            }
        }

		//load config.ini
		//data format: ID = Value
		public void loadConfigFile(String fileName)
		{
			Dictionary<String, String> configFile = new Dictionary<String, String>();
			// StreamReader throws if the file does not exist.
			using (StreamReader sr = new StreamReader(fileName))
			{
				String line = sr.ReadLine();
				while (line != null)
				{
					String[] splitLine = line.Split('=');
                    // Keys and values are trimmed and later duplicates win. Lines with no '=' or
                    // with more than one, such as 'License=a=b', are skipped.
                    if (splitLine.Length == 2)
                    {
                        // store dictionary value
                        configFile[splitLine[0].Trim()] = splitLine[1].Trim();
                    }
					line = sr.ReadLine();
				}
			}

            //configure data

            if (configFile.ContainsKey(KEY_TORMERA_VIEW))
            {
                ViewNameInIniFile = configFile[KEY_TORMERA_VIEW];
                TormeraView = getViewIdFromViewName(ViewNameInIniFile);
            }
            // A missing or unknown view falls back to TormeraOne; for example, 'TormeraView = Foo'
            // gives TormeraOne with ViewNameInIniFile 'TormeraOne'.
            if (TormeraView == TormeraViewType.Invalid)
            {
                ViewNameInIniFile = "TormeraOne";
                TormeraView = TormeraViewType.TormeraOne;
            }

            if (configFile.ContainsKey(KEY_PARTNER_ID)) PartnerId = configFile[KEY_PARTNER_ID];
            if (configFile.ContainsKey(KEY_AFFILIATE_ID)) AffiliateId = configFile[KEY_AFFILIATE_ID];
            // A single Version key sets both the product and the installer version.
            if (configFile.ContainsKey(KEY_VERSION))
            {
                ProductVersion = configFile[KEY_VERSION];
                InstallerVersion = configFile[KEY_VERSION];
            }
            if (configFile.ContainsKey(KEY_LICENSE)) License = configFile[KEY_LICENSE];
            // These flags are true for any value except exactly "0", so 'false' and an empty value
            // both count as true.
            if (configFile.ContainsKey(KEY_FREE_FOR_ACCOUNT)) IsFreeForAccount = configFile[KEY_FREE_FOR_ACCOUNT] != "0";
            if (configFile.ContainsKey(KEY_PRODUCT_ACTIVATION_DIALOG_NEEDED)) IsProductActivationDialogNeeded = configFile[KEY_PRODUCT_ACTIVATION_DIALOG_NEEDED] != "0";
            if (configFile.ContainsKey(KEY_PRODUCT_ASK_NAME_AT_ACTIVATION)) AskNameAtProductActivation = configFile[KEY_PRODUCT_ASK_NAME_AT_ACTIVATION] != "0";
            if (configFile.ContainsKey(KEY_PRODUCT_LOGIN_AT_ACTIVATION_IS_OPTIONAL)) LoginAtActivationIsOptional = configFile[KEY_PRODUCT_LOGIN_AT_ACTIVATION_IS_OPTIONAL] != "0";
        }

        /// <summary>
        /// Called for updates with the view number from the command line. TormeraProducts decides
        /// the type, and the name is rewritten only when the type changes, which happens before run
        /// builds the icon name.
        /// </summary>
        public void setPreInstalledView(int viewId)
        {
            TormeraViewType newView = TormeraProducts.getViewType(viewId);
            if (TormeraView != newView)
            {
                TormeraView = newView;
                ViewNameInIniFile = getViewNameFromViewId(newView);
            }
        }

        /// <summary>
        /// Writes four keys in the format loadConfigFile reads, overwriting any existing file.
        /// TormeraView is written as the enum member name, which getViewIdFromViewName maps back
        /// for every listed view.
        /// </summary>
        public void saveConfigFile(String iniFile)
        {
            //create an ini file if not exists
            try
            {
                using (StreamWriter writer = new StreamWriter(iniFile))
                {
                    writer.WriteLine("Version=" + this.ProductVersion);
                    writer.WriteLine("TormeraView=" + TormeraView.ToString());
                    writer.WriteLine("PartnerID=" + this.PartnerId);
                    writer.WriteLine("AffiliateID=" + this.AffiliateId);
                }
            }
            catch (Exception ex)
            {
                // Errors go through ManagedData.g_serverLogAPI, which run sets up, so they reach
                // both the local log and the server queue.
                ManagedData.g_serverLogAPI.reportError("Failed to create / write file 'Update/SoltaTix.ini', ex="+ex.Message);
            }
        }
    }

    public partial class InstallationFailed : Window
    {
        private bool isUpdate;

        private const String installationUri = "installer/installationfailed";
        private const String updateUri = "installer/updatefailed";

        /// <summary>
        /// Update failures replace the title, main text and link text; install failures set only
        /// the title.
        /// </summary>
        public InstallationFailed(Window parent, bool isUpdate)
        {
            InitializeComponent();

            Owner = parent;
            this.isUpdate = isUpdate;

            if (isUpdate)
            {
                Title = SoltaTix.getStringResource("MSI_UpdateFailedDialog_Title");
                mainInstructionsTextBlock.Text = SoltaTix.getStringResource("MSI_UpdateFailedDialog_MainText");
                helpHyperlinkTextBlock.Text = SoltaTix.getStringResource("MSI_UpdateFailedDialog_HyperlinkText");
            }
            else
            {
                Title = SoltaTix.getStringResource("MSI_InstallationFailedDialog_Title");
            }
        }

        /// <summary>
        /// Builds the help query from ParseQueryString's collection, whose string form URL-encodes
        /// the pairs, for example lang=de&amp;PartnerID=0.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            String uri = isUpdate ? updateUri : installationUri;
            var parameters = System.Web.HttpUtility.ParseQueryString(String.Empty);
            parameters["lang"] = SoltaTix.CurrentLanguage;
            parameters["PartnerID"] = ConfigFile.Instance.PartnerId;

            BrowserHelper.openUrl(String.Format("http://vendor.example/help/{0}?{1}", uri, parameters), false);
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    /// <summary>
    /// Static server logger. Every public log method builds a parameter set and queues it; one
    /// background thread started by startLogger posts the queue in order, and endLogger stops that
    /// thread.
    /// </summary>
    public class InstallerLoggingAPI : TormeraServerBaseAPI
    {
        public const String Functionality = "log";

        protected InstallerLoggingAPI(TormeraServerBaseAPI apiBase) : base(apiBase) { }

        /// <summary>
        /// Counter for messageID; the first message gets "1".
        /// </summary>
        static int logIndex = 0;
        /// <summary>
        /// Start of the current step, reset by logStepStarting and read by onStepEnded.
        /// </summary>
        static DateTime lastStepBegin = DateTime.Now;
        /// <summary>
        /// Whole seconds summed over finished steps, excluding Welcome; sent with the exit message.
        /// </summary>
        static int totalTime = 0;
        static SoltaTixManaged.CiceApp iceApp;

        public static void startLogger(SoltaTixManaged.CiceApp _iceApp)
        {
            iceApp = _iceApp;
            // A background thread, so a stuck post cannot keep the process alive.
            new System.Threading.Thread(ThreadProc) { IsBackground = true }.Start();
        }

        public static bool endLogger()
        {
            // A null entry is the stop marker the thread waits for; entries queued after it are
            // never posted.
            QueueRequest(null);
            return eventThreadEnded.WaitOne(1000);
        }

        private static Dictionary<String, Object> createNewMessageParams()
        {
            Dictionary<String, Object> parameters = new Dictionary<string, object>();
            // Every message carries these common fields, read at build time, so they reflect the
            // current step and config.
            parameters["messageID"] = (++logIndex).ToString();
            parameters.Add("version", ConfigFile.Instance.ProductVersion);
            parameters.Add("initialVersion", ConfigFile.Instance.InstallerVersion);
            // Needs startLogger to have run first, since iceApp is null before that.
            parameters.Add("machineUUID", iceApp.getMachineUuid());
            parameters.Add("language", SoltaTix.CurrentLanguage);
            parameters.Add("partnerid", ConfigFile.Instance.PartnerId);
            parameters.Add("affiliateid", ConfigFile.Instance.AffiliateId);
            parameters["currentStep"] = InstallerSteps.currentStep.ToString();
            parameters["initialWebView2Version"] = WebView2Installer.WebView2Installer.InitialWebView2Version;
            parameters["installerAlreadyRunOnThisMachine"] = WebView2Installer.WebView2Installer.InstallerAlreadyRun.ToString();

            return parameters;
        }

        public static void logStepStarting()
        {
            lastStepBegin = DateTime.Now;
            Dictionary<String, Object> parameters = createNewMessageParams();
            parameters["message"] = string.Format("Started step {0}", InstallerSteps.currentStep);
            logRequest(parameters);
        }

        public static void logStepFailedToStart()
        {
            Dictionary<String, Object> parameters = createNewMessageParams();
            parameters["message"] = string.Format("FAILED to start step {0} -> end setup", InstallerSteps.currentStep);
            logRequest(parameters);
        }

        public static void onStepEnded(ExitReason exitReason)
        {
            Dictionary<String, Object> parameters = createNewMessageParams();
            System.TimeSpan elapsedTime = (DateTime.Now - lastStepBegin);
            // For example, 75.4 s gives '1:15 minutes' and stepDuration 75, while 0.25 s gives
            // '250 milliseconds' and stepDuration 0.
            String formatedElapsedTime = elapsedTime.TotalSeconds >= 1
                ? String.Format("{0}:{1:00} minutes", (int)elapsedTime.TotalMinutes, elapsedTime.Seconds)
                : String.Format("{0} milliseconds", elapsedTime.Milliseconds);
            parameters["message"] = string.Format("Finished step {0} in {1}", InstallerSteps.currentStep, formatedElapsedTime);
            parameters["stepDuration"] = ((int)elapsedTime.TotalSeconds).ToString();
            parameters["success"] = ((exitReason == ExitReason.Success) ? 1 : 0).ToString();
            if (exitReason != ExitReason.Success)
                parameters["failureReason"] = exitReason.ToString();

            // Welcome time is still reported per step but left out of the total.
            if (InstallerSteps.currentStep != InstallStep.Welcome)
                totalTime += (int)elapsedTime.TotalSeconds;

            logRequest(parameters);
        }

        public static void onInstallerEnded(ExitReason exitCode)
        {
            Dictionary<String, Object> parameters = createNewMessageParams();
            parameters["message"] = "Exit SoltaTix";
            parameters["totalTime"] = totalTime.ToString();
            // exitCode is stored as the enum value, while the other fields are strings.
            parameters["exitCode"] = exitCode;
            logRequest(parameters);
        }

        public static void logError(String errorMessage)
        {
            Dictionary<String, Object> parameters = createNewMessageParams();
            parameters["message"] = string.Format("Error in step {0}", InstallerSteps.currentStep);
            parameters["error"] = errorMessage;
            logRequest(parameters);
        }

        public static void logInfo(String message)
        {
            Dictionary<String, Object> parameters = createNewMessageParams();
            parameters["message"] = message;
            logRequest(parameters);
        }

        public static void logRequest(Dictionary<String, Object> postParams)
        {
            QueueRequest(postParams);
        }

        private static List<Dictionary<String, Object>> eventRequestsQueue = new List<Dictionary<String, Object>>();
        private static Object lockQueueObject = new Object();
        private static AutoResetEvent eventNewMessages = new System.Threading.AutoResetEvent(false);
        private static AutoResetEvent eventThreadEnded = new AutoResetEvent(false);

        /// <summary>
        /// Producers hold the lock only for the Add. Several Sets before the thread wakes collapse
        /// into one wake-up, which still drains every queued entry.
        /// </summary>
        private static void QueueRequest(Dictionary<String, Object> request)
        {
            lock (lockQueueObject)
            {
                //Enqueue request
                eventRequestsQueue.Add(request);
            }
            eventNewMessages.Set();
        }

        private static IEnumerable<Dictionary<String, Object>> Dequeue()
        {
            List<Dictionary<string, object>> result;
            lock (lockQueueObject)
            {
                // Swaps in a fresh list, so posting happens outside the lock and new messages keep
                // queuing in the meantime.
                result = eventRequestsQueue;
                eventRequestsQueue = new List<Dictionary<string, object>>();
            }
            return result;
        }

        private static void ThreadProc()
        {
            while (true)
            {
                eventNewMessages.WaitOne();
                // Posts the drained entries in the order they were queued.
                foreach (Dictionary<String, Object> postParameters in Dequeue())
                {
                    // The stop marker signals endLogger's wait and ends the thread.
                    if (postParameters == null)
                    {
                        //that's the end of the thread
                        eventThreadEnded.Set();
                        return;
                    }
                    
                    new InstallerLoggingAPI(POST(Functionality, "log/log", postParameters, false)).Request();
                }
            }
        }
    }

    /// <summary>
    /// Queue wrapper that locks on the inner queue for each Enqueue.
    /// </summary>
    class SynchQueue<T>
    {
        Queue<T> queue = new Queue<T>();

        public void Enqueue(T t)
        {
            lock (queue)
            {
                queue.Enqueue(t);
            }
        }
    }
}
