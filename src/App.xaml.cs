/*
 * Sets up the installation manager's WPF application: it starts the session manager, keystore,
 * license backup, support manager and release tools, and it keeps the application to one running
 * instance. Application_Startup runs InitialzeSessioManagerTools and then the singleton check. A
 * second instance passes its requested startup view to the first instance's main window through
 * WM_COPYDATA in BringToFront, then shuts down. ExitCode and the OpenDumpInEditor flag link the
 * unhandled-exception handler to Application_Exit, which shows the trace and sets the process exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerInterfaces.Exceptions;
using AppResources = torneTec.SessionManagerGUI.Properties.Resources;

namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// Interaction logic for the installation manager application.
    /// </summary>
    public partial class App : Application
    {
        #region Members
        /// <summary>
        /// Message id that BringToFront sends to the first instance's main window. It carries the
        /// startup view and, for the fault view, a file name.
        /// </summary>
        private const uint WM_COPYDATA = 0x004A;
        #endregion

        /// <summary>
        /// Constructor of the application.
        /// </summary>
        private App()
        {
            // Stays 0 unless the unhandled-exception handler sets it to 1. Application_Exit copies
            // it into the process exit code.
            this.ExitCode = 0;
        }

        /// <summary>
        /// The exit code passed back when the application ends.
        /// </summary>
        private int ExitCode { get; set; }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            this.ExitCode = 1;

            // Setting this flag makes Application_Exit call ShowTrace even when action tracing is
            // off, so the dump is shown after the crash.
            ApplicationState.Instance.OpenDumpInEditor = true;
            MessageHandler.Instance.WriteExceptionToLog("Internal: unrecoverable error caused by unhandled exception.", e.Exception, true);

            // If no main window exists yet, or it is not active, the message box could open behind
            // other windows. The tiny activated window avoids that.
            if (this.MainWindow == null || !this.MainWindow.IsActive)
            {
                // A tiny activated window makes sure the message box is shown in the foreground.
                var foregroundWindow = new Window { ShowActivated = true, MaxHeight = 1d, MaxWidth = 1d };
                foregroundWindow.Show();
            }

            MessageHandler.Instance.WriteToLogAndDisplay(AppResources.IM_Msg_UnrecoverableError,
                                                         AppResources.IM_CaptionInstallationManager,
                                                         MessageBoxButton.OK, MessageBoxImage.Hand, true);
            this.Shutdown();

            // Marking the exception handled keeps WPF from ending the process on its own. Shutdown
            // then goes through Application_Exit, which reports exit code 1.
            e.Handled = true;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Fixing both cultures to en-US makes number and date formatting on this thread the
            // same whatever the user's regional settings are.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

            // SetSingletonApp runs before StartUp and before IsSingletonApp is read below.
            ApplicationState.Instance.SetSingletonApp();
            ApplicationState.Instance.StartUp(e.Args);
            // The tools are initialized before the singleton check, so a second instance also
            // initializes them before it hands over and shuts down. A SessionManagerException
            // thrown in there leaves this handler at this point.
            this.InitialzeSessioManagerTools();

            if (ApplicationState.Instance.IsSingletonApp)
            {
                MessageHandler.Instance.WriteToLog("Note: Is Singleton Application.", false);
            }
            else
            {
                // A second instance hands its startup view to the first instance. The singleton
                // message box appears only when that handover returns false.
                if (!this.BringToFront())
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(AppResources.IM_Msg_SingletonApp,
                                                                 AppResources.IM_CaptionInstallationManager,
                                                                 MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                }

                // Shutdown does not leave this method, so the log line and the log dump below
                // still run in the second instance.
                Application.Current.Shutdown();
                MessageHandler.Instance.WriteToLog("Note: Is NOT Singleton Application.", false);
            }

            try
            {
                // Writing the session manager details to the log is best-effort. A failure is only
                // logged and startup goes on.
                var logDumper = new LogDumper(ApplicationState.Instance.SessionManager);
                logDumper.WriteToLogFile();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed when writing information to log.", ex, true);
            }
        }

        private void InitialzeSessioManagerTools()
        {
            // The session manager is created and initialized first because the support manager's
            // Initialize below receives it.
            ApplicationState.Instance.SessionManager = new torneTec.SessionManager.InstallationSetServer();
            try
            {
                ApplicationState.Instance.SessionManager.Initialize();
            }
            catch (Exception ex)
            {
                throw new SessionManagerException("Initializing the session manager server failed.", ex);
            }

            // A keystore that fails to initialize is only logged. Startup continues without an
            // exception.
            if (!LicenseKeyStore.KeyStore.Instance.Initialize())
            {
                MessageHandler.Instance.WriteToLog("Failed to initialise Keystore.", true);
            }

            LicenseBackupManager.Instance.Initialize();

            ApplicationState.Instance.SupportManager = new torneTec.SupportManager.SupportManager();
            try
            {
                ApplicationState.Instance.SupportManager.Initialize(ApplicationState.Instance.SessionManager);
                ApplicationState.Instance.SupportManager.ProductVersion = AppResources.IM_TornetecProductVersion;
            }
            catch (Exception ex)
            {
                throw new SessionManagerException("Initializing the support manager failed.", ex);
            }

            try
            {
                this.ReadListOfExecutables();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Initializing the list of executables failed.", ex, true);
                // A failure here is logged and then rethrown, so startup does not continue. A
                // missing list file is not a failure: ReadListOfExecutables only logs it and
                // returns.
                throw new SessionManagerException("Initializing the list of executables failed.", ex);
            }

            FileAccessor.ReleasesAccessor.Instance.Initialize();
        }

        private void ReadListOfExecutables()
        {
            // The list file must sit in AppDirBin. If it is missing, both executable lists stay
            // unchanged and no exception is thrown.
            string executableListPath = Path.Combine(ApplicationState.Instance.AppDirBin, "ExecutableList.xml");
            var executableListFile = new FileInfo(executableListPath);
            if (!executableListFile.Exists)
            {
                MessageHandler.Instance.WriteToLog("Corrupt installation: '" + executableListPath + "' missing.", true);
                return;
            }

            string ownProcessName = Process.GetCurrentProcess().ProcessName;
            try
            {
                // Reads the root's Executable elements and keeps those whose Kind attribute is
                // exactly "GUI". An element without a Kind or Name attribute throws, and the catch
                // below wraps that in a SessionManagerException.
                IEnumerable<XElement> guiExecutables = XElement.Load(executableListPath)
                    .Elements("Executable")
                    .Where(element => element.Attribute("Kind").Value == "GUI");

                IList<string> executables = ApplicationState.Instance.ExecutablesWithGUI;
                foreach (XElement executable in guiExecutables)
                {
                    string name = executable.Attribute("Name").Value;
                    // The comparison ignores case, so this program's own process name is never
                    // added to either list, whatever its letter case in the file.
                    if (string.Compare(name, ownProcessName, true) != 0)
                    {
                        executables.Add(name);
                    }
                }

                // The file is loaded a second time to pick the entries whose Kind is "GUIless".
                // Entries with any other Kind are ignored.
                IEnumerable<XElement> guilessExecutables = XElement.Load(executableListPath)
                    .Elements("Executable")
                    .Where(element => element.Attribute("Kind").Value == "GUIless");

                // Names are added to the lists ApplicationState already holds, without clearing
                // them first.
                executables = ApplicationState.Instance.ExecutablesWithoutGUI;
                foreach (XElement executable in guilessExecutables)
                {
                    string name = executable.Attribute("Name").Value;
                    if (string.Compare(name, ownProcessName, true) != 0)
                    {
                        executables.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new SessionManagerException("Reading the list of executables failed.", ex);
            }
        }

        /// <summary>
        /// Sends the requested startup view to the first running instance.
        /// </summary>
        /// <returns>True if the first instance was found; otherwise false.</returns>
        private bool BringToFront()
        {
            try
            {
                string processName = Process.GetCurrentProcess().ProcessName;
                Process[] processes = Process.GetProcessesByName(processName);
                Process currentProcess = Process.GetCurrentProcess();
                // Exactly two processes, this one and the first instance, are required. With one
                // process, or three or more, it returns false and Application_Startup shows the
                // singleton message.
                if (processes.Length != 2)
                {
                    return false;
                }

                // Picks the process that is not this one. If processes[0] has this process's Id,
                // index 1 is used; otherwise index 0.
                int otherIndex = processes[0].Id == currentProcess.Id ? 1 : 0;
                IntPtr mainWindowHandle = processes[otherIndex].MainWindowHandle;
                // If the other instance has no main window handle yet, nothing is sent, but the
                // method still returns true.
                if (mainWindowHandle != IntPtr.Zero)
                {
                    ApplicationState.ManagerViews startupView = ApplicationState.Instance.AppStartupView;
                    var copyData = new Win32.COPYDATASTRUCT();
                    // dwData carries the startup view's enum value as an integer. With no file
                    // name, cbData stays 0 and lpData stays IntPtr.Zero.
                    copyData.dwData = new IntPtr((int)startupView);
                    copyData.cbData = 0;
                    copyData.lpData = IntPtr.Zero;

                    if (startupView == ApplicationState.ManagerViews.ProgramFaultView)
                    {
                        string programFaultFileName = ApplicationState.Instance.ProgramFaultFileName;
                        if (!string.IsNullOrEmpty(programFaultFileName))
                        {
                            // cbData is a byte count of UTF-16 characters, two bytes each. For
                            // example, a 10-character name gives 20, with no terminating null
                            // counted.
                            copyData.cbData = programFaultFileName.Length * 2;
                            copyData.lpData = Marshal.StringToHGlobalUni(programFaultFileName);
                        }
                    }

                    // The structure is copied into unmanaged memory because the message passes a
                    // pointer to it as lParam.
                    IntPtr copyDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.COPYDATASTRUCT)));
                    Marshal.StructureToPtr(copyData, copyDataPointer, false);

                    IntPtr result;
                    // Blocks for up to 5000 ms and gives up early if the target is hung. The
                    // return value and the result are not used.
                    Win32.SendMessageTimeout(mainWindowHandle, WM_COPYDATA, IntPtr.Zero, copyDataPointer,
                                             Win32.SendMessageTimeoutFlags.SMTO_BLOCK | Win32.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG,
                                             5000u, out result);

                    // Both unmanaged blocks are freed after the send, which is synchronous. lpData
                    // is IntPtr.Zero when no file name was attached.
                    Marshal.FreeHGlobal(copyData.lpData);
                    Marshal.FreeHGlobal(copyDataPointer);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Internal: Failed to bring first instance of installation manager to front.", ex, true);
                // Any failure during the handover is logged, and false makes Application_Startup
                // show the singleton message.
                return false;
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            int exitCode = this.ExitCode;
            try
            {
                // The trace is shown when action tracing is on or after an unhandled exception. If
                // showing it throws, the exit code becomes 1.
                if (ApplicationState.Instance.ActionTrace || ApplicationState.Instance.OpenDumpInEditor)
                {
                    MessageHandler.Instance.ShowTrace();
                }
            }
            catch (Exception)
            {
                exitCode = 1;
            }
            finally
            {
                // Runs in finally, so the exit code is set whether or not ShowTrace succeeds.
                e.ApplicationExitCode = exitCode;
            }
        }

        private void Application_LoadCompleted(object sender, NavigationEventArgs e)
        {
        }
    }
}
