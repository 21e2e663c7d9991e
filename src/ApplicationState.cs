/*
 * Holds the process-wide state of the session manager GUI in one lazily created instance. The
 * constructor fills in defaults and the program folder, and StartUp turns command-line options
 * into the startup view and flags. The remaining members find or create the folders the program
 * works in. The data folder under common application data is cached once created, and the config
 * folder beneath it is derived from it and cached too, so TryGetAppDataConfigFolder depends on
 * TryGetAppDataPath. The license borrowing configuration is read from that config folder, and
 * bindable collections and service references are exposed for the views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.LicenseBorrowing;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerInterfaces;
using torneTec.SupportManager;

using SessionManagerGUI;

namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// This class holds all needed information about the state of the session manager application
    /// </summary>
    /// <remarks>
    /// The class has been realized as a singleton
    /// </remarks>    
    public class ApplicationState
    {
        /// <summary>
        /// Views the main window can open with. StartUp sets InstallationSetView, DiagnosticsView,
        /// LicenseView, MatlabView and ProgramFaultView from options, and Undefined remains when no
        /// view option is given.
        /// </summary>
        public enum ManagerViews
        {
            Undefined,
            InstallationSetView,
            DiagnosticsView,
            MatlabView,
            LicenseView,
            ProgramFaultView,
            HelpView
        }

        #region Fields

        private static ApplicationState instance = null;

        private DirectoryInfo appDataConfigFolder = null;
        private DirectoryInfo appDataFolder = null;
        private bool? isConfiguredForLicenseBorrowing = null;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Private so that only Instance creates the object. Lists and collections start empty
        /// rather than null, and the fault file name starts as an empty string, so readers need no
        /// null checks before StartUp runs.
        /// </summary>
        private ApplicationState()
        {
            this.AppStartupView = ManagerViews.Undefined;
            this.ExecutablesWithGUI = new List<string>();
            this.ExecutablesWithoutGUI = new List<string>();
            this.ProgramFaultFileName = string.Empty;
            this.OpenDumpInEditor = false;
            this.InstallationSetInfos = new ObservableCollection<InstallationSetInfo>();
            this.MatlabIntegrationInfos = new ObservableCollection<MatlabIntegrationInfo>();
            // AppDirBin is the folder of the running executable's main module, and AppDirLicUtil
            // starts out with that same folder.
            this.AppDirBin = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            this.AppDirLicUtil = this.AppDirBin;
        }

        #endregion // Constructors

        #region Properties

        #region Public

        /// <summary>
        /// Creates the object on first access and returns that same object on every later access.
        /// </summary>
        public static ApplicationState Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ApplicationState();
                }

                return instance;
            }
        }

        #region Information On SessionManager Application

        public IList<string> ExecutablesWithGUI { get; set; }

        public IList<string> ExecutablesWithoutGUI { get; set; }

        internal LicBorrowingConfiguration LicenseBorrowingConfig { get; private set; }
        /// <summary>
        /// Whenever the isConfiguredForLicenseBorrowing field has no value, builds a new
        /// configuration from the config folder and returns its IsValid result. It returns false
        /// when the config folder cannot be obtained, or when building the configuration throws, in
        /// which case the exception is logged. LicenseBorrowingConfig keeps the last configuration
        /// built here.
        /// </summary>
        internal bool IsConfiguredForLicenseBorrowing()
        {
            bool configured = false;
            if (!this.isConfiguredForLicenseBorrowing.HasValue)
            {
                try
                {
                    DirectoryInfo appDataConfigDir;
                    if (this.TryGetAppDataConfigFolder(out appDataConfigDir))
                    {
                        this.LicenseBorrowingConfig = new LicBorrowingConfiguration(appDataConfigDir);
                        configured = this.LicenseBorrowingConfig.IsValid;
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Could not evaluate configuration for license borrowing properly.", ex, true);
                    configured = false;
                }
            }
            return configured;
        }

        /// <summary>
        /// Returns the cached config folder once one exists. Otherwise it needs the data folder
        /// from TryGetAppDataPath, creates its Config subfolder and sets its rights, and caches the
        /// folder only after both steps succeed. If the data folder is unavailable or a step fails,
        /// it returns false with a null folder, and a later call tries again.
        /// </summary>
        internal bool TryGetAppDataConfigFolder(out DirectoryInfo configFolder)
        {
            bool succeeded = false;
            configFolder = null;
            if (this.appDataConfigFolder == null)
            {
                DirectoryInfo appDataFolder;
                if (this.TryGetAppDataPath(out appDataFolder))
                {
                    try
                    {
                        DirectoryInfo folderInfo = appDataFolder.CreateSubdirectory("Config");
                        SystemService.AddModifyRightForEveryone(folderInfo);
                        // The field is assigned only after the rights call returns, so a failure
                        // in either step leaves it null and the next call repeats both steps.
                        this.appDataConfigFolder = folderInfo;
                        configFolder = folderInfo;
                        succeeded = true;
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed to create config folder.", ex, true);
                        configFolder = null;
                        succeeded = false;
                    }
                }
            }
            else
            {
                configFolder = this.appDataConfigFolder;
                succeeded = true;
            }
            return succeeded;
        }

        /// <summary>
        /// Creates or reuses &lt;temp&gt;\torneTec\SessionManager on every call, since
        /// CreateSubdirectory on an existing folder succeeds. Exceptions are not caught here, so
        /// callers must handle them.
        /// </summary>
        internal DirectoryInfo DemandSessionManagerTempFolder()
        {
            string tempPath = Path.GetTempPath();
            DirectoryInfo tempDir = new DirectoryInfo(tempPath);
            DirectoryInfo subTempDir = tempDir.CreateSubdirectory("torneTec");
            SystemService.AddModifyRightForEveryone(subTempDir);
            DirectoryInfo sessionManagerTemp = subTempDir.CreateSubdirectory("SessionManager");
            SystemService.AddModifyRightForEveryone(sessionManagerTemp);

            return sessionManagerTemp;
        }

        /// <summary>
        /// Creates CommonApplicationData\torneTec\InstallationManager\Data once and caches it. On
        /// failure it returns false with a null folder, and the next call retries.
        /// </summary>
        public bool TryGetAppDataPath(out DirectoryInfo dataFolder)
        {
            bool succeeded = true;
            dataFolder = null;
            // Only the first successful call creates the folder chain. CreateSubdirectory leaves
            // existing folders in place, so a chain that is already present is reused.
            if (appDataFolder == null)
            {
                try
                {
                    string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    DirectoryInfo commonAppDataInfo = new DirectoryInfo(appDataPath);
                    DirectoryInfo companyInfo = commonAppDataInfo.CreateSubdirectory("torneTec");
                    DirectoryInfo applicationInfo = companyInfo.CreateSubdirectory("InstallationManager");
                    this.appDataFolder = applicationInfo.CreateSubdirectory("Data");
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create data folder.", ex, true);
                    dataFolder = null;
                    succeeded = false;
                }
            }
            // After a failure the field is still null, so the out value is null as well.
            dataFolder = appDataFolder;
            return succeeded;
        }

        public bool IsSingletonApp { get; private set; }
        /// <summary>
        /// Counts running processes that have this process's name, and sets the result to true only
        /// when exactly one exists, which is this one. Example: with a second instance already
        /// running, the array has two entries and IsSingletonApp becomes false.
        /// </summary>
        internal void SetSingletonApp()
        {
            string processName = Process.GetCurrentProcess().ProcessName;   // SessionManagerGUI.exe for example
            var instances = Process.GetProcessesByName(processName);        
            IsSingletonApp = instances.Length == 1;
        }


        public string AppDirLicUtil { get; private set; }
        public string AppDirBin { get; private set; }

        /// <summary>
        /// The program's folder of the current user (ApplicationData\torneTec\InstallationManager),
        /// created on first use.
        /// </summary>
        public string UserDirectory
        {
            get
            {
                string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Directory.CreateDirectory(Path.Combine(applicationData, "torneTec", "InstallationManager")).FullName;
            }
        }

        #endregion // Information On SessionManager Application

        #region State Of SessionManager Controller

        public ISessionManager SessionManager { get; internal set; }

        public ISupportManager SupportManager { get; internal set; }

        #endregion // State Of SessionManager Controller

        #region State Of Application

        public MainWindow AppWindow { get; internal set; }

        public bool ShowHelp { get; private set; }

        public bool OpenDumpInEditor { get; set; }

        public bool ActionTrace { get; private set; }

        public bool Verbose { get; private set; }

        #endregion // State Of Application

        #endregion // Public

        #region Internal

        internal ManagerViews AppStartupView { get; set; }

        internal string ProgramFaultFileName { get; private set; }

        #region Bindable things

        public ObservableCollection<InstallationSetInfo> InstallationSetInfos { get; private set; }

        public ObservableCollection<MatlabIntegrationInfo> MatlabIntegrationInfos { get; set; }

        #endregion // Bindable things

        #endregion // Internal

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Walks every argument in order, so when several view options are given the last one
        /// decides the startup view. View, trace and verbose options match only the exact
        /// mixed-case or all-lowercase spellings listed. Another casing, such as "/VERBOSE", falls
        /// to default and is logged as unknown. No argument is rejected; unknown ones are only
        /// logged.
        /// </summary>
        internal void StartUp(string[] cmdLineArgs)
        {
            // A program fault is supposed to be delivered to the support.
            // The handling will start the support wizard with the program fault view and add the dump
            // file as additional attachment.
            const string ProgramFaultCmd = @"/ProgramFault";
            for (int i = 0; i < cmdLineArgs.Length; ++i)
            {
                string cmdLine = cmdLineArgs[i];
                switch (cmdLine)
                {
                    case "/OpenView:InstallationSets":
                    case "/openview:installationsets":
                        this.AppStartupView = ManagerViews.InstallationSetView;
                        break;

                    case "/OpenView:Diagnostics":
                    case "/openview:diagnostics":
                        this.AppStartupView = ManagerViews.DiagnosticsView;
                        break;

                    case "/OpenView:Licensing":
                    case "/openview:licensing":
                        this.AppStartupView = ManagerViews.LicenseView;
                        break;

                    case "/OpenView:MATLAB":
                    case "/openview:matlab":
                        this.AppStartupView = ManagerViews.MatlabView;
                        break;

                    case "/ActionTrace":
                    case "/actiontrace":
                        this.ActionTrace = true;
                        break;

                    case "/Verbose":
                    case "/verbose":
                        this.Verbose = true;
                        break;

                    default:
                        // We need to handle the CmdLine and check for the fileName.
                        // The command line has to be of the following form: "/ProgramFault:<filename>"
                        if (cmdLine.StartsWith(ProgramFaultCmd, StringComparison.CurrentCultureIgnoreCase))
                        {
                            this.AppStartupView = ManagerViews.ProgramFaultView;
                            // Example: "/ProgramFault:\"crash.dmp\"" has a colon at index 13, so
                            // the first 14 characters are removed. The rest is trimmed of spaces
                            // and quotes, leaving crash.dmp. Without the colon the file name stays
                            // empty.
                            if (cmdLine.Length > ProgramFaultCmd.Length && cmdLine[ProgramFaultCmd.Length] == ':')
                            {
                                cmdLine = cmdLine.Remove(0, ProgramFaultCmd.Length + 1);
                                cmdLine = cmdLine.Trim(new char[] {' ', '"'});
                                this.ProgramFaultFileName = cmdLine;
                            }
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog("Unknown command line option: '" + cmdLineArgs[i] + "'.", false);
                        }
                        break;
                }
            }
        }

        #endregion // Methods
    }
}
