/*
 * Main window that hosts five views in tabs and reacts to messages from other processes. The
 * constructor runs in a fixed order: register the window with ApplicationState, take the session
 * and support managers from it, build the admin-rights text, load the XAML, initialize the
 * precondition validator, create the views, select the startup tab and normalize runtime license
 * files. After load, a window hook handles WM_COPYDATA, where dwData chooses a tab and the window
 * is restored and activated. Tab changes call Update on views implementing IUpdateView, and
 * closing is forwarded to three of the views.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.ComponentModel;
using System.Net.NetworkInformation;
using DevExpress.Xpf.Core;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.SupportWizardGUI;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.MatlabInstallationsView;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerGUI.HelpGUI;
using torneTec.SupportManager;
using torneTec.SessionManagerGUI.Properties;
using Properties = torneTec.SessionManagerGUI.Properties;

namespace SessionManagerGUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Win32 API declarations

        public const int WM_SYSCOMMAND = 0x0112;
        public const int MF_SEPARATOR = 0x800;
        public const int MF_BYPOSITION = 0x400;
        public const int MF_STRING = 0x0;
        /// <summary>
        /// WndProc compares the wParam of WM_SYSCOMMAND against this ID and the next one.
        /// </summary>
        public const int _SettingsSysMenuID = 1000;
        public const int _AboutSysMenuID = 1001;

        /// <summary>
        /// Returns the handle of the window's system menu; false asks for the current menu instead
        /// of resetting it to the default.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// With MF_BYPOSITION, wPosition is a zero-based index, and wIDNewItem is the ID that later
        /// arrives as wParam of WM_SYSCOMMAND.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, int wIDNewItem, string lpNewItem);

        #endregion

        #region properties

        public String AdminModeAvailableMsg { get; private set; }

        public ISessionManager SessionManager { get; private set; }
        public ISupportManager SupportManager { get; private set; }

        public IntPtr Handle
        {
            // Creates a new helper on each call; before the native window exists this returns
            // IntPtr.Zero, so the hook and menu calls wait for Loaded.
            get { return new WindowInteropHelper(this).Handle; }
        }

        #endregion

        LicenseInfoView licenseInfoView;
        MatlabInstallationsView matlabInstallationsView;
        SessionManagerView sessionManagerView;
        SupportWizardView supportWizardView;
        HelpView helpView;

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Restriction warnings are shown only for the singleton instance; other instances skip
            // them.
            if (ApplicationState.Instance.IsSingletonApp)
            {
                MessageHandler.Instance.WriteToLog("Note: Is Singleton Application.", false);
                WarnIfRestrictedFunctionality();
            }

            GetSystemMenu(this.Handle, false);

            // Hooking needs the native handle, which exists by the time Loaded fires; WndProc then
            // sees each message to this window before WPF processes it.
            HwndSource source = HwndSource.FromHwnd(this.Handle);
            source.AddHook(WndProc);
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // wParam carries the command ID of a system menu choice; any other command falls
            // through unhandled.
            if (msg == WM_SYSCOMMAND) {
                switch (wParam.ToInt32()) {
                    case _SettingsSysMenuID: 
                        MessageBox.Show("\"Settings\" was clicked");
                        handled = true;
                        break;
                    case _AboutSysMenuID: 
                         // Marked handled with no further action.
                         handled = true;
                        break;
                }
            }

            if (msg == Win32.WM_COPYDATA)
            {
                Win32.COPYDATASTRUCT cds = (Win32.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32.COPYDATASTRUCT));
                // The sender picks the tab by putting a ManagerViews value into dwData; a number
                // outside the enum still casts, and ShowView sends it to the default tab.
                ApplicationState.ManagerViews managerViews = (ApplicationState.ManagerViews)cds.dwData.ToInt32();

                // Undefined skips the tab switch, but the window is still restored and brought
                // forward below.
                if (managerViews != ApplicationState.ManagerViews.Undefined)
                {
                    ShowView(managerViews);

                    if (managerViews == ApplicationState.ManagerViews.ProgramFaultView)
                    {
                        string faultFileName = string.Empty;

                        // With no buffer the fault file name stays empty and is still passed on;
                        // an odd byte count loses its last byte when halved.
                        if (cds.lpData != IntPtr.Zero && cds.cbData > 0)
                        {
                            // cbData holds the length in bytes (i.e. 100 => 50 characters)
                            faultFileName = Marshal.PtrToStringUni(cds.lpData, cds.cbData / 2);
                        }

                        supportWizardView.ShowProgramFaultInfo(faultFileName, true);
                    }
                }

                // We need to check here if the window is minimized. 
                // If it is minimized we need to restore it and 
                // make it show-up first.
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                this.Activate();   // bring this window to the top
                this.Focus(); // and focus it
                handled = true;   // handled it, so that SendMessage can return
            }

            // Returns zero for every message; the handled flag decides whether WPF keeps
            // processing it.
            return IntPtr.Zero;
        }

        public void ShowRestrictedFunctionality()
        {
            // Exactly one of the button and the label is visible: the button when restrictions
            // exist, the label otherwise.
            if (PreconditionValidator.Instance.HasRestrictions)
            {
                buttonPrecondiationValidation.Visibility = System.Windows.Visibility.Visible;
                labelNoRestrictions.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                buttonPrecondiationValidation.Visibility = System.Windows.Visibility.Collapsed;
                labelNoRestrictions.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void WarnIfRestrictedFunctionality()
        {
            ShowRestrictedFunctionality();

            // Three of the four combinations produce a message; an admin account with no reboot
            // pending gets none.
            bool rebootIsRequired = PreconditionValidator.Instance.IsSystemRebootRequired;
            bool userIsAdmin = PreconditionValidator.Instance.HasUserAdminRights;
            bool isStartedAsFaultReporter = (ApplicationState.Instance.AppStartupView == ApplicationState.ManagerViews.ProgramFaultView);

            if (rebootIsRequired && userIsAdmin)
            {
                // In fault reporter mode each message is only logged and no dialog is shown.
                if (isStartedAsFaultReporter)
                {
                    MessageHandler.Instance.WriteToLog(Properties.Resources.Msg_RebootIsAdmin, false);
                }
                else
                {
                    MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_RebootIsAdmin, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.YesNo, MessageBoxImage.Asterisk, false);
                    // Only Yes triggers the reboot; if SystemService.Reboot returns false, the
                    // failure is shown to the user.
                    if (result == MessageBoxResult.Yes)
                    {
                        if (!SystemService.Reboot())
                        {
                            MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_RebootFailed, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                        }
                    }
                }
            }
            else if (!rebootIsRequired && !userIsAdmin)
            {
                if (isStartedAsFaultReporter)
                {
                    MessageHandler.Instance.WriteToLog(Properties.Resources.Msg_NoRebootIsNotAdmin, false);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_NoRebootIsNotAdmin, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                }
            }
            else if (rebootIsRequired && !userIsAdmin)
            {
                if (isStartedAsFaultReporter)
                {
                    MessageHandler.Instance.WriteToLog(Properties.Resources.Msg_RebootIsNotAdmin, false);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_RebootIsNotAdmin, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
                }
            }
        }

        /// <summary>
        /// ProgramFaultView shares the Diagnostics tab; Undefined and unknown values fall back to the
        /// Installations tab.
        /// </summary>
        private void ShowView(ApplicationState.ManagerViews showView)
        {
            switch (showView)
            {
                case ApplicationState.ManagerViews.LicenseView:
                    tabControlInstallationManager.SelectedItem = tabItemLicenses;
                    break;

                case ApplicationState.ManagerViews.DiagnosticsView:
                case ApplicationState.ManagerViews.ProgramFaultView:
                    tabControlInstallationManager.SelectedItem = tabItemDiagnostics;
                    break;

                case ApplicationState.ManagerViews.InstallationSetView:
                    tabControlInstallationManager.SelectedItem = tabItemSessionManager;
                    break;

                case ApplicationState.ManagerViews.MatlabView:
                    tabControlInstallationManager.SelectedItem = tabItemMatlabIntegration;
                    break;

                case ApplicationState.ManagerViews.HelpView:
                    tabControlInstallationManager.SelectedItem = tabItemHelp;
                    break;

                default:
                    tabControlInstallationManager.SelectedItem = tabItemSessionManager;
                    break;
            }
        }

        
        /// <summary>
        /// Lets the SelectionChanged handler ignore events raised while InitializeComponent is
        /// still building the tabs.
        /// </summary>
        private bool InitializeComponentCompleted { get; set; }


        public MainWindow()
        {
            InitializeComponentCompleted = false;

            
            ApplicationState.Instance.AppWindow = this;
            SessionManager = ApplicationState.Instance.SessionManager;
            SupportManager = ApplicationState.Instance.SupportManager;

            if (PreconditionValidator.Instance.HasUserAdminRights)
            {
                // The text names the current Windows account.
                AdminModeAvailableMsg = "The current account '" + Environment.UserName + "' has administrative privileges.";
            }
            else
            {
                AdminModeAvailableMsg = "The current account '" + Environment.UserName + "' has not administrative privileges (limited functionality).";
            }

            InitializeComponentCompleted = false;
            InitializeComponent();
            InitializeComponentCompleted = true;

            // The validator is set up with the session manager before any view is created and
            // before Loaded reads its results in WarnIfRestrictedFunctionality.
            PreconditionValidator.Instance.Initialize(SessionManager);

            CreateViews();

            // Must follow CreateViews, since the fault startup path calls into supportWizardView.
            SetIntialView();

            // The window hook has to wait for Loaded, when the native handle exists.
            Loaded += new RoutedEventHandler(MainWindow_Loaded);

            StringBuilder title = new StringBuilder();
            title.Append(Properties.Resources.ProductName);
            title.Append(" ");
            title.Append(Properties.Resources.IM_TornetecProductVersion);
            // The title is the product name and the version joined by one space.
            this.Title = title.ToString();

            // Normalize the runtime license configuration backups ones
            RuntimeLicenseFileNormalizer normalizer = new RuntimeLicenseFileNormalizer();
            normalizer.NormalizeAllRuntimeLicenseFiles(SessionManager);
        }
        
        void SetIntialView()
        {
            // Note: This is a workaround for a Xaml Bug.
            // It seems that the controls are not correctly initialised during early startup
            // After some intializations we can switch to the start view
            tabControlInstallationManager.SelectedItem = null;


            // The startup view comes from ApplicationState; with ProgramFaultView, the fault file
            // name recorded there is shown on the Diagnostics tab.
            ApplicationState.ManagerViews initialView = ApplicationState.Instance.AppStartupView;
            // Because the selection starts from null, this change has no removed item, so
            // tabControlInstallationManager_SelectionChanged does not call Update for this first
            // tab.
            ShowView(initialView);

            if (initialView == ApplicationState.ManagerViews.ProgramFaultView)
            {
                supportWizardView.ShowProgramFaultInfo(ApplicationState.Instance.ProgramFaultFileName, false);
            }
        }

        private void CreateViews()
        {
            // Each view is built with the manager it needs and placed in its tab; only the support
            // wizard gets SupportManager.
            sessionManagerView = new SessionManagerView(SessionManager);
            PrepareView(sessionManagerView);
            tabItemSessionManager.Content = sessionManagerView;

            licenseInfoView = new LicenseInfoView(SessionManager);
            PrepareView(licenseInfoView);
            tabItemLicenses.Content = licenseInfoView;

            matlabInstallationsView = new MatlabInstallationsView(SessionManager);
            PrepareView(matlabInstallationsView);
            tabItemMatlabIntegration.Content = matlabInstallationsView;

            supportWizardView = new SupportWizardView(SupportManager);
            PrepareView(supportWizardView);
            tabItemDiagnostics.Content = supportWizardView;

            helpView = new HelpView(SessionManager);
            PrepareView(helpView);
            tabItemHelp.Content = helpView;
        }

        private void PrepareView(UserControl view)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            // NaN is WPF's Auto size, so each view sizes to its tab.
            view.Width = Double.NaN;
            view.Height = Double.NaN;
        }




        #region Window overrides

        protected override void OnClosing(CancelEventArgs e)
        {
            // Each view gets the same CancelEventArgs after the base handler runs; the null checks
            // cover views not created yet. The license and help views are not notified.
            base.OnClosing(e);

            if (supportWizardView != null)
            {
                supportWizardView.IsClosing(this, e);
            }

            if (matlabInstallationsView != null)
            {
                matlabInstallationsView.IsClosing(this, e);
            }

            if (sessionManagerView != null)
            {
                sessionManagerView.IsClosing(this, e);
            }
            
        }
        #endregion


        #region Control 

        internal void SetTabItemAccessibilityDuringInstallationManagerActionLicenses(bool enable)
        {
            // Keeps the Licenses tab enabled while changing the others: false locks them and true
            // unlocks them.
            this.SetTabItemAccessibilityDuringInstallationManagerAction(enable, tabItemLicenses);
        }

        internal void SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(bool enable)
        {
            this.SetTabItemAccessibilityDuringInstallationManagerAction(enable, tabItemSessionManager);
        }

        /// <summary>
        /// False disables every tab except keepEnabled, and true re-enables them. Items that are
        /// not TabItems are skipped.
        /// </summary>
        private void SetTabItemAccessibilityDuringInstallationManagerAction(bool enable, TabItem keepEnabled)
        {
            // For example, enable false with tabItemLicenses disables every other tab; a later
            // true sets every other tab enabled regardless of its earlier state.
            TabItem currentItem;

            foreach (Object o in tabControlInstallationManager.Items)
            {
                currentItem = o as TabItem;

                if (currentItem != null && currentItem != keepEnabled)
                {
                    currentItem.IsEnabled = enable;
                }
            }
        }

        #endregion

        private void tabControlInstallationManager_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.InitializeComponentCompleted)
            {
                 return;
            }

            TabControl tabControl = sender as TabControl;
            if (tabControl == null)
            {
                return;
            }

            // Only a plain switch from one tab to another counts; a first selection from none has
            // no removed item and is ignored.
            if (e.AddedItems.Count != 1 || e.RemovedItems.Count != 1)
            {
                return;
            }

            // Selection changes bubbling up from controls inside a tab can carry items that are
            // not TabItems, which the null check below drops.
            TabItem tabItemNew = e.AddedItems[0] as TabItem;
            TabItem tabItemOld = e.RemovedItems[0] as TabItem;

            if (tabItemNew == null || tabItemOld == null)
            {
                return;
            }

            // Update the new Tab if it expects an Update.
            IUpdateView updateView = tabItemNew.Content as IUpdateView;

            // Views not implementing IUpdateView are left as they are; those that do implement it
            // refresh on every switch to them.
            if (updateView == null)
            {
                return;
            }

            updateView.Update();
        }

        private void AppClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // F1 anywhere in the window jumps to the Help tab.
            if (e.Key == Key.F1)
            {
                ShowView(ApplicationState.ManagerViews.HelpView);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the access-rights message whenever the validator reports that MATLAB
            // integration is not working properly.
            if (!PreconditionValidator.Instance.IsMatlabIntegrationWorkingProperly)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.MlInt_InsufficientAccessRights, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, true);
            }
        }

        private void buttonPrecondiationValidation_Click(object sender, RoutedEventArgs e)
        {
            // Modal dialog owned by the application's main window.
            PreConditionView preView = new PreConditionView(PreconditionValidator.Instance)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                Title = Properties.Resources.IM_CaptionInstallationManager
            };
            bool? result = preView.ShowDialog();

            // Update the restricted functionality information if any change are possible
            if (result.HasValue)
            {
                // Refreshes only when the dialog closes with true; false or null leave the
                // indicator as it was.
                if (result.Value)
                {
                    ShowRestrictedFunctionality();
                }
            }
        }
    }
}
