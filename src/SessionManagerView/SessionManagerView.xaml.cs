using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Threading;
using System.Xml.Linq;

using torneTec.Common.Matlab;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;
using torneTec.SessionManagerInterfaces.Plugins;

using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerGUI.XMLDataProvider;


namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Interaction logic for SessionManagerView.xaml
    /// </summary>
    public partial class SessionManagerView : UserControl, IUpdateView
    {
        /// <summary>
        /// Signature of the association handlers passed to ApplyToRelatedInstallationSets. The
        /// arguments are the TORNETEC set, a set found to share its MATLAB installation, and that
        /// MATLAB root directory.
        /// </summary>
        private delegate void HandleMatlabAssociation(IInstallationSet iSetTornetec, IInstallationSet iSetMlRelated, string associatedMatlabRoot);

        /// <summary>
        /// Maps a root directory string to its installation set, compared case-sensitively by the
        /// default string comparer. CollectInstallationSetInfos uses it to skip a second set with
        /// the same root. ApplyToRelatedInstallationSets uses it to turn root directories returned
        /// by the integration manager back into sets, so a root missing here is ignored there.
        /// </summary>
        private Dictionary<string, IInstallationSet> root2InstallationSet;
        /// <summary>
        /// Set only after InitializeComponent returns. ReInitView returns early until then, because
        /// selection events can fire while the XAML is loading and named controls that ReInitView
        /// touches may not be assigned yet.
        /// </summary>
        private bool initializeComponentPerformed;
        /// <summary>
        /// One integration manager serves every MATLAB query in this view: listing installations,
        /// reading associations in both directions, and clearing integrations.
        /// </summary>
        private MatlabIntegrationManager mim = new MatlabIntegrationManager();

        /// <summary>
        /// Holds the MATLAB entries of the selected set that failed the bitness test, and also the
        /// verification test when the availability check box is checked. The two check box handlers
        /// move exactly these entries into and out of MatlabIntegrationInfos. The list is cleared
        /// together with MatlabIntegrationInfos, so it always belongs to the current set.
        /// </summary>
        private List<MatlabIntegrationInfo> unconnectableMatlabInstallations = new List<MatlabIntegrationInfo>();
        /// <summary>
        /// Tab items created for the current set's custom configurators. They are kept so
        /// AdaptCustomViewsForInstallationSet can remove them before it adds the tabs of the next
        /// set, leaving the built-in tabs in place.
        /// </summary>
        private List<TabItem> customTabItems = new List<TabItem>();

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sessionManager">Reference to a session manager object.</param>
        internal SessionManagerView(torneTec.SessionManagerInterfaces.ISessionManager sessionManager)
        {
            // Created before CollectInstallationSetInfos runs, because that method clears and
            // fills it.
            root2InstallationSet = new Dictionary<string, IInstallationSet>();

            // The bound collections are assigned before InitializeComponent. These auto-properties
            // raise no change notification, so a collection assigned after the XAML bindings were
            // created would not reach the list boxes.
            this.LicenseFileInfos = new ObservableCollection<LicenseFileInfo>();
            // Products, MATLAB entries and installation sets come from shared static or
            // application-wide instances, so this view and other parts of the application work on
            // the same collection objects.
            this.Products = ProductViewModel.Table;
            this.MatlabIntegrationInfos = ApplicationState.Instance.MatlabIntegrationInfos;
            this.InstallationSetInfos = ApplicationState.Instance.InstallationSetInfos;
            this.TornetecClassicInfos = new ObservableCollection<TornetecClassicInfo>();
            // Must be set before CollectInstallationSetInfos, which enumerates
            // SessionManager.InstallationSets.
            this.SessionManager = sessionManager;

            this.InitializeComponent();

            // From here on ReInitView does its work when a selection changes.
            this.initializeComponentPerformed = true;

            // Appends one InstallationSetInfo per distinct root directory to the shared
            // InstallationSetInfos collection and sets each entry's active state and button
            // states.
            this.CollectInstallationSetInfos();

            // Register events for saving and restore user annotations.
            Application.Current.Exit += new ExitEventHandler(Current_Exit);
            // Annotations are saved on normal exit and also when an unhandled dispatcher exception
            // is raised, so Hide flags are written even if the application ends after the
            // exception. The handler does not set Handled, so the exception keeps its usual
            // course.
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
        }

        /// <summary>
        /// Writes the current Hide flags. SaveUserAnnotations overwrites stored entries with the
        /// in-memory values and adds entries for sets not yet stored.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            InstallationSetUserAnnotation.SaveUserAnnotations(this.InstallationSetInfos);
        }

        /// <summary>
        /// Same save as for unhandled exceptions, run when the application shuts down normally.
        /// </summary>
        void Current_Exit(object sender, ExitEventArgs e)
        {
            InstallationSetUserAnnotation.SaveUserAnnotations(this.InstallationSetInfos);
        }
        #endregion

        /// <summary>
        /// Sort descriptions on each list box's item view decide the display order independently of
        /// the order in the collection. Each list is cleared first because this runs on every
        /// Loaded event, and without the clear the descriptions would stack. Later descriptions
        /// only break ties: two products with the same DisplayName are ordered by Version.
        /// </summary>
        private void SetSortingOrderOfListboxes()
        {
            this.listBox_Licenses.Items.SortDescriptions.Clear();
            this.listBox_Licenses.Items.SortDescriptions.Add(new SortDescription("Path", ListSortDirection.Ascending));

            this.listBox_Products.Items.SortDescriptions.Clear();
            this.listBox_Products.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            this.listBox_Products.Items.SortDescriptions.Add(new SortDescription("Version", ListSortDirection.Ascending));
            
            this.listBox_MlIntegration.Items.SortDescriptions.Clear();
            this.listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("Release", ListSortDirection.Ascending));
            this.listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("BitVersion", ListSortDirection.Ascending));
            this.listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("MatlabRootDirectory", ListSortDirection.Ascending));

            this.listBox_TornetecIntegration.Items.SortDescriptions.Clear();
            this.listBox_TornetecIntegration.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            this.listBox_TornetecIntegration.Items.SortDescriptions.Add(new SortDescription("RootDirectory", ListSortDirection.Ascending));

            // Category is the first key, so sets of one category sit together, then sets are
            // ordered by display name, then by root directory.
            this.listBoxInstallationSets.Items.SortDescriptions.Clear();
            this.listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("CategoryDisplayName", ListSortDirection.Ascending));
            this.listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            this.listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("RootDirectory", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Collect the InstallationSet infos.
        /// </summary>
        private void CollectInstallationSetInfos()
        {
            // Refreshes the cached admin and reboot state before the two flags are read below.
            PreconditionValidator.Instance.Refresh();
            // Cleared so that duplicates are detected only among the sets enumerated in this pass.
            this.root2InstallationSet.Clear();

            // Both flags are read once and apply to every set in the loop.
            bool isAdmin = PreconditionValidator.Instance.HasUserAdminRights;
            bool isSystemReboot = PreconditionValidator.Instance.IsSystemRebootRequired;

            foreach (IInstallationSet instSet in this.SessionManager.InstallationSets)
            {
                // A set whose root directory is already in the map is reported to the user and
                // skipped, so only the first set per root gets a list entry. Example: two sets
                // both rooted at R give one InstallationSetInfo and one message for the second.
                if (this.root2InstallationSet.ContainsKey(instSet.RootDirectory))
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(String.Format(Properties.Resources.SmView_IdenticalInstallationSet, instSet.RootDirectory),
                        Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, true);
                    continue;
                }
                this.root2InstallationSet.Add(instSet.RootDirectory, instSet);

                InstallationSetInfo instSetInfo = new InstallationSetInfo(instSet);
                this.InstallationSetInfos.Add(instSetInfo);

                // IsActive is copied from the set into the info. The info keeps its own value, so
                // UpdateIsActive can later change what is shown without querying the set.
                instSetInfo.IsActive = instSet.IsActive;

                // Without admin rights, or while a reboot is pending, all four actions (remove,
                // restore, activate, deactivate) are turned off regardless of what the set itself
                // allows.
                if (!isAdmin || isSystemReboot)
                {
                    instSetInfo.SetButtonState(false, false, false, false);
                }
                else
                {
                    // An RCP/HIL set may be restored to factory settings only while it is active;
                    // other set types use CanRestoreToFactorySettings as is. Example: an inactive
                    // RCP/HIL set whose CanRestoreToFactorySettings is true still gets restore
                    // turned off.
                    bool restoreToFactoryAllowed = instSet.CanRestoreToFactorySettings;
                    if (instSetInfo.IsRCPAndHIL)
                    {
                        if (!instSet.IsActive)
                        {
                            restoreToFactoryAllowed = false;
                        }
                    }
                    // The argument order is remove, restore, activate, user-deactivate.
                    // RefreshButtonState passes the same four values in the same order and must
                    // keep it.
                    instSetInfo.SetButtonState(instSet.CanRemove, restoreToFactoryAllowed, instSet.CanActivate, instSet.CanUserDeactivate);
                }

            }
        }

        #region Properties
        /// <summary>
        /// Reference to a SessionManager object.
        /// </summary>
        public ISessionManager SessionManager { get; set; }

        /// <summary>
        /// Content of ListBox "listBox_TornetecIntegration".
        /// </summary>
        public ObservableCollection<TornetecClassicInfo> TornetecClassicInfos { get; set; }

        /// <summary>
        /// Content of ListBox "listBox_InstallationSet"
        /// </summary>
        public ObservableCollection<InstallationSetInfo> InstallationSetInfos { get; set; }

        /// <summary>
        /// Content of ListBox "listBox_MlIntegration"
        /// </summary>
        public ObservableCollection<MatlabIntegrationInfo> MatlabIntegrationInfos { get; set; }

        /// <summary>
        /// Content of ListBox "listBox_Products"
        /// </summary>
        public ObservableCollection<ProductViewModel> Products { get; set; }

        /// <summary>
        /// Content of ListBox "listBox_Licenses"
        /// </summary>
        public ObservableCollection<LicenseFileInfo> LicenseFileInfos { get; set; }
        #endregion

        #region Handling of SelectionChanged of "listBox_InstallationSet"

        /// <summary>
        /// Executed when selection in "listBox_InstallationSet" changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listBoxInstallationSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events whose sender is not a list box are ignored.
            ListBox listBox = sender as ListBox;
            if (listBox == null)
            {
                return;
            }

            ReInitView(listBox);
        }
        /// <summary>
        /// Rebuilds everything that depends on the selected installation set. It first reloads the
        /// preferred MATLAB setting from file, so that setting is current before the MATLAB entries
        /// are built. Then it assembles license files, MATLAB integration, products, TORNETEC
        /// integration and custom tabs, and finally makes sure a visible tab is selected.
        /// </summary>
        private void ReInitView(ListBox listBox)
        {
            if (!this.initializeComponentPerformed)
            {
                return;
            }
            // ReInitialize PreferredMatlab from File
            PreferredMatlabHandler prefMatlabHandler = new PreferredMatlabHandler();
            prefMatlabHandler.ReInitializePreferredMatlab();

            // With no selection, the per-set lists keep their current contents and only the tab
            // selection below is adjusted.
            InstallationSetInfo instSet = listBox.SelectedItem as InstallationSetInfo;
            if (instSet != null)
            {
                // Assemble information that is particular to the current installation set (license files, MATLAB integration, products)
                this.AssembleLicenseFileInfos(instSet);
                this.AssembleMatlabIntegrationInfos(instSet);
                this.AssembleProductInfos(instSet);
                this.AssembleTornetecClassicInfos(instSet); 
                // Runs last among the assemblers, so custom tabs are appended after the built-in
                // tabs' visibility has been decided.
                this.AdaptCustomViewsForInstallationSet(instSet.InstallationSet);
            }

            // Assembling can collapse the MATLAB and TORNETEC integration tabs. If nothing is
            // selected, or the selected tab is now hidden, Products is selected, because
            // AssembleProductInfos always leaves that tab visible.
            TabItem selectedItem = this.tabControl_InstallationSetContent.SelectedItem as TabItem;
            if (selectedItem == null)
            {
                // Default on adaptation is Products (since all installation sets have them).
                this.tabControl_InstallationSetContent.SelectedItem = this.tabItem_Products;
            }
            else
            {
                if (selectedItem.Visibility != Visibility.Visible)
                {
                    // Default on adaptation is Products (since all installation sets have them).
                    this.tabControl_InstallationSetContent.SelectedItem = this.tabItem_Products;
                }
            }        
        }
        /// <summary>
        /// Fills TornetecClassicInfos with one entry per TORNETEC installation set, but only when
        /// the selected set is TARGETLINK, BLOCKSET or MCT; for every other type the list ends up
        /// empty. Tab visibility is decided first by AddTornetecIntegrationViewIfRequired,
        /// independently of whether entries are produced.
        /// </summary>
        private void AssembleTornetecClassicInfos(InstallationSetInfo instSet)
        {
            this.AddTornetecIntegrationViewIfRequired(instSet);
            TornetecClassicInfos.Clear();

            if (instSet.Type == InstallationSetKind.TARGETLINK
                || instSet.Type == InstallationSetKind.BLOCKSET
                || instSet.Type == InstallationSetKind.MCT)
            {
                foreach (IInstallationSet iInstSet in this.SessionManager.InstallationSets)
                {
                    if (iInstSet.Type == InstallationSetKind.TORNETEC)
                    {
                        // Each entry pairs one TORNETEC set with the selected set. Initialize is
                        // called after the entry has been added to the bound collection.
                        TornetecClassicInfo dsp = new TornetecClassicInfo(iInstSet, instSet);
                        TornetecClassicInfos.Add(dsp);
                        dsp.Initialize();
                    }
                }
            } 
            if (this.listBox_TornetecIntegration.Items != null && this.listBox_TornetecIntegration.Items.Count > 0)
            {
                this.listBox_TornetecIntegration.SelectedItem = null;
                // Selection is cleared first so that setting the same item again still counts as a
                // change. The count check reads listBox Items, which mirrors TornetecClassicInfos,
                // so index 0 exists.
                this.listBox_TornetecIntegration.SelectedItem = TornetecClassicInfos[0];
                this.listBox_TornetecIntegration.ScrollIntoView(TornetecClassicInfos[0]);
            }
            else
            {
                this.listBox_TornetecIntegration.SelectedItem = null;
            }

        }
        /// <summary>
        /// The product tab is collapsed while ProductViewModel.ReInit rebuilds the shared product
        /// table for the selected set, then shown again. The tab is therefore always Visible on
        /// return, and ReInitView relies on that when it falls back to Products.
        /// </summary>
        private void AssembleProductInfos(InstallationSetInfo instSet)
        {
            this.tabItem_Products.Visibility = Visibility.Collapsed;
            ProductViewModel.ReInit(instSet);
            this.tabItem_Products.Visibility = Visibility.Visible;

            // Selects the first product in view order, that is after sorting and after any name
            // filter. The selection is cleared first so a change is raised even when the same item
            // is at index 0 again.
            if (this.listBox_Products.Items != null && this.listBox_Products.Items.Count > 0)
            {
                this.listBox_Products.SelectedItem = null;
                this.listBox_Products.SelectedItem = this.listBox_Products.Items[0];
                this.listBox_Products.ScrollIntoView(this.listBox_Products.Items[0]);
            }
            else
            {
                this.listBox_Products.SelectedItem = null;
            }
        }
        /// <summary>
        /// Exposed for binding. It reads the validator on every access, so the value follows the
        /// validator's last Refresh.
        /// </summary>
        public bool IsTornetecMatlabIntegrationInstalled
        {
            get { return PreconditionValidator.Instance.IsTornetecMatlabIntegrationInstalled; }
        }

        /// <summary>
        /// Rebuilds MatlabIntegrationInfos and unconnectableMatlabInstallations for the selected
        /// set. Each MATLAB root reported by the integration manager becomes a
        /// MatlabIntegrationInfo, SetUIStateForMatlabIntegrationInfos marks each one connectable or
        /// not, and the availability check box decides whether entries that do not fit are listed.
        /// If the manager is not working, both lists stay empty after the clear.
        /// </summary>
        private void AssembleMatlabIntegrationInfos(InstallationSetInfo instSet)
        {
            // Tab visibility depends only on the set's type and version flags, so it is set even
            // when the lists stay empty.
            this.SetMatlabIntegrationViewState(instSet);
            this.ClearMatlabIntegrationInfos();

            // If MATLAB install manager has unforeseen problems, the required dlls could not be loaded. 
            // In such a case the Tab "Matlab Integration" will be hidden. 
            if (this.mim.IsWorkingProperly())
            {
                // Gets all MATLAB installations set by torneTec tools, that are accessible from the misc directory.
                MatlabPlatformFilter filter = MatlabPlatformFilter.Architecture32Bit | MatlabPlatformFilter.Architecture64Bit; // All platforms.
                // Both architecture flags are combined, so 32-bit and 64-bit installations are
                // listed. Matching against the set's platform happens below.
                IList<string> allMatlabInstallations = this.mim.GetMatlabInstallations(filter);

                List<MatlabIntegrationInfo> allMlIntegrationInfos = new List<MatlabIntegrationInfo>();

                foreach (string matlabRootPath in allMatlabInstallations)
                {
                    // Null or empty roots are logged and dropped before an info is created for
                    // them.
                    if (string.IsNullOrEmpty(matlabRootPath))
                    {
                        MessageHandler.Instance.WriteToLog("MATLAB root directory is null or empty.", true);
                        continue;
                    }

                    MatlabIntegrationInfo mInfo = new MatlabIntegrationInfo(matlabRootPath, instSet, this.mim);
                    allMlIntegrationInfos.Add(mInfo);
                }

                // Connectability is computed for every entry, including entries that end up only
                // in the unconnectable list.
                this.SetUIStateForMatlabIntegrationInfos(allMlIntegrationInfos);

                // A null (indeterminate) check box state is treated as unchecked and written back,
                // so IsChecked.Value below cannot throw.
                if (!this.checkBoxAvailableMatlabInstallations.IsChecked.HasValue)
                {
                    this.checkBoxAvailableMatlabInstallations.IsChecked = false;
                }

                // Checked: an entry is listed only if its MATLAB installation verifies and its
                // bitness matches the set's platform, and every other entry goes to the
                // unconnectable list. Example: a 64-bit MATLAB for an x86 set, or any installation
                // that fails verification, is kept aside and shows up only when the box is
                // unchecked.
                if (this.checkBoxAvailableMatlabInstallations.IsChecked.Value == true)
                {
                    foreach (MatlabIntegrationInfo mInfo in allMlIntegrationInfos)
                    {
                        bool isMatlabVerified = mInfo.InstallService.VerifyMatlabInstallation();

                        // A set whose PlatformType is neither x86 nor x64 matches no MATLAB
                        // installation, so all its entries go to the unconnectable list.
                        bool is64BitSessionWith64BitMatlab = isMatlabVerified && mInfo.InstallService.IsNative64Bit && instSet.InstallationSet.PlatformType == PlatformType.x64;
                        bool is32BitSessionWith32BitMatlab = isMatlabVerified && !mInfo.InstallService.IsNative64Bit && instSet.InstallationSet.PlatformType == PlatformType.x86;

                        if (is32BitSessionWith32BitMatlab || is64BitSessionWith64BitMatlab)
                        {
                            this.MatlabIntegrationInfos.Add(mInfo);
                        }
                        else
                        {
                            this.unconnectableMatlabInstallations.Add(mInfo);
                        }
                    }
                }
                else
                {
                    // Unchecked: every entry is listed, and entries with mismatched bitness are
                    // also recorded as unconnectable, so checking the box later can remove them.
                    // In this branch verification is not part of the test.
                    foreach (MatlabIntegrationInfo mInfo in allMlIntegrationInfos)
                    {
                        this.MatlabIntegrationInfos.Add(mInfo);

                        // Show unconnectable matlab installations in separate Lists.
                        bool is64BitSessionWith64BitMatlab = mInfo.InstallService.IsNative64Bit && instSet.InstallationSet.PlatformType == PlatformType.x64;
                        bool is32BitSessionWith32BitMatlab = !mInfo.InstallService.IsNative64Bit && instSet.InstallationSet.PlatformType == PlatformType.x86;

                        if (!is32BitSessionWith32BitMatlab && (!is64BitSessionWith64BitMatlab))
                        {
                            this.unconnectableMatlabInstallations.Add(mInfo);
                        }
                    }
                }
                // Selects MatlabIntegrationInfos[0], the first entry in collection order. The
                // selection is cleared first so a change is raised again even for the same item.
                if (this.MatlabIntegrationInfos.Count > 0)
                {
                    this.listBox_MlIntegration.SelectedItem = null;
                    this.listBox_MlIntegration.SelectedItem = this.MatlabIntegrationInfos[0];
                    this.listBox_MlIntegration.ScrollIntoView(this.MatlabIntegrationInfos[0]);
                }
                else
                {
                    this.listBox_MlIntegration.SelectedItem = null;
                }

                // Forces a layout pass so the list shows its new contents and selection straight
                // away.
                this.listBox_MlIntegration.UpdateLayout();
            }
        }

        /// <summary>
        /// Sets IsMatlabInstallationConnectable on each entry. An entry starts as connectable and
        /// is turned off, in this order, by: an installation that fails verification (also shown to
        /// the user), mismatched bitness, IsRCPAndHILLess72, an inactive set with
        /// IsRCPAndHILGreaterEqual72, an installed version below the set's least supported version,
        /// and the special MCT/TARGETLINK/BLOCKSET case tied to the active TORNETEC set. The
        /// validator's integration flag is then checked for every entry.
        /// </summary>
        private void SetUIStateForMatlabIntegrationInfos(List<MatlabIntegrationInfo> mInfoList)
        {
            // There has to be one torneTec installation active with an associated MATLAB 
            // installation. 
            //    This torneTec installation needs not to be connected to Matlab; the associations
            //    is done via model compare or via target link and it's block sets. 
            IInstallationSet iSetTornetecActive = null;
            // Stays empty unless the active TORNETEC set has exactly one associated MATLAB; an
            // empty value turns off the special case further down.
            string associatedMatlabRoot = "";
            // Failures while finding the active TORNETEC set or its MATLAB association are
            // swallowed. associatedMatlabRoot then stays empty, so the special case below does not
            // apply.
            try
            {
                // The first active TORNETEC set in enumeration order is used, and the search stops
                // there.
                foreach (IInstallationSet iSet in this.SessionManager.InstallationSets)
                {
                    if (iSet.Type == InstallationSetKind.TORNETEC && iSet.IsActive)
                    {
                        iSetTornetecActive = iSet;
                        break;
                    }
                }
                if (iSetTornetecActive != null)
                {
                    IList<string> assocMatlabRoots = this.mim.GetAssociatedMatlabInstallations(iSetTornetecActive.RootDirectory);
                    // Zero associations and several associations behave alike: with two associated
                    // roots, for example, associatedMatlabRoot stays empty and the special case is
                    // off.
                    if (assocMatlabRoots.Count == 1)
                    {
                        associatedMatlabRoot = assocMatlabRoots[0];
                    }
                }
            }
            catch
            {
                // ignore
            }
            foreach (MatlabIntegrationInfo mInfo in mInfoList)
            {
                bool ok = true;

                if (ok)
                {
                    // Verification runs here for every entry, and again in
                    // AssembleMatlabIntegrationInfos when the availability box is checked. An
                    // installation that fails produces one message box for each of its entries.
                    bool isSourceMatlabCorrupt = !mInfo.InstallService.VerifyMatlabInstallation();

                    if (isSourceMatlabCorrupt)
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(String.Format(Properties.Resources.SmView_CorruptedMatlab, mInfo.MatlabRootDirectory),
                            Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, true);
                        ok = false;
                    }
                    else
                    {
                        // Bitness is compared against the entry's own installation set, which is
                        // the set AssembleMatlabIntegrationInfos passed to the constructor.
                        bool is64BitSessionWith64BitMatlab = mInfo.InstallService.IsNative64Bit && mInfo.InstallationSet.InstallationSet.PlatformType == PlatformType.x64;
                        bool is32BitSessionWith32BitMatlab = !mInfo.InstallService.IsNative64Bit && mInfo.InstallationSet.InstallationSet.PlatformType == PlatformType.x86;

                        if ((is64BitSessionWith64BitMatlab) || (is32BitSessionWith32BitMatlab))
                        {
                            ok = ok && true;
                        }
                        else
                        {
                            ok = false;
                        }
                    }
                }
                // Models with Version 7.2 (cannot be used, as the target pc shields lock simulink files!).
                if (ok)
                {
                    ok = ok && (!mInfo.InstallationSet.IsRCPAndHILLess72);
                }
                // RCP and HIL version greater equal as of torneTec release 2020-B cannot be activated via Matlab.
                if (ok)
                {
                    if ((mInfo.InstallationSet.IsRCPAndHILGreaterEqual72) && (!mInfo.InstallationSet.IsActive))
                    {
                        ok = false;
                    }
                }
                if (ok)
                {
                    // determine least supported Matlab version, to prevent incompatibility
                    // unfortunately there exist both 32bit and 64 bit values, there is no general value
                    string leastSupportedMatlab = null;
                    // x86 sets use the 32-bit minimum; every other platform type uses the 64-bit
                    // minimum.
                    if (mInfo.InstallationSet.InstallationSet.PlatformType == PlatformType.x86)
                    {
                        leastSupportedMatlab = mInfo.InstallationSet.InstallationSet.LeastSupportedMatlabVersion32Bit;
                    }
                    else
                    {
                        leastSupportedMatlab = mInfo.InstallationSet.InstallationSet.LeastSupportedMatlabVersion64Bit;
                    }
                    // A minimum that is not a valid version is only logged. The comparison below
                    // requires both strings to be valid, so an invalid or empty minimum never
                    // marks the installed version as unsupported.
                    if (!string.IsNullOrWhiteSpace(leastSupportedMatlab) && !mInfo.MatlabQuery.IsValidVersion(leastSupportedMatlab))
                    {
                        MessageHandler.Instance.WriteToLog(string.Format("Least supported MATLAB version is not valid '{0}'; Installationset root directory: {1}", 
                            leastSupportedMatlab, mInfo.InstallationSet.InstallationSet.RootDirectory), true);
                    }
                    // get matlab version of installed matlab
                    string installedMatlab = mInfo.InstallService.MatlabVersionShort;
                    bool isMatlabVersionUnsupported = false;
                    try
                    {
                        // Unsupported means the installed version is below the minimum: both
                        // versions are valid, the installed one is not greater, and the two are
                        // not equal. An installed version equal to the minimum therefore passes.
                        if (mInfo.MatlabQuery.IsValidVersion(installedMatlab) && mInfo.MatlabQuery.IsValidVersion(leastSupportedMatlab)
                            && !mInfo.MatlabQuery.IsSourceVersionGreaterDestinationVersion(installedMatlab, leastSupportedMatlab)
                            && !mInfo.MatlabQuery.AreVersionsEqual(installedMatlab, leastSupportedMatlab))
                        {
                            isMatlabVersionUnsupported = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception from the version queries is logged and leaves this check
                        // passed.
                        MessageHandler.Instance.WriteExceptionToLog(string.Format("Invalid matlab version strings: '{0}' '{1}'",
                            installedMatlab, leastSupportedMatlab), e, false);
                    }
                    if (isMatlabVersionUnsupported)
                    {
                        ok = false;
                    }
                }
                // Special case, that Model Compare or Target Link blocksets should not be connected to their
                // associated Matlab/Simulink version. 
                if (ok && (iSetTornetecActive != null && (!String.IsNullOrEmpty(associatedMatlabRoot))))
                {
                    // For an MCT, TARGETLINK or BLOCKSET set, the entry becomes unconnectable when
                    // two things hold. The active TORNETEC set must contain the matching product
                    // (modelcompare, tl_base or tl_blockset), and the entry's MATLAB root must
                    // equal that set's single associated root, compared ignoring case. Entries for
                    // other set types are unaffected.
                    switch (mInfo.InstallationSet.Type)
                    {
                        case InstallationSetKind.MCT:
                            {
                                if (ContainsModelCompare(iSetTornetecActive)
                                    && String.Compare(mInfo.MatlabRootDirectory,
                                        associatedMatlabRoot, true) == 0)
                                {
                                    ok = false;
                                }
                                break;
                            }
                        case InstallationSetKind.TARGETLINK:
                            {
                                if (ContainsTargetLink(iSetTornetecActive)
                                    && String.Compare(mInfo.MatlabRootDirectory,
                                        associatedMatlabRoot, true) == 0)
                                {
                                    ok = false;
                                }
                                break;
                            }
                        case InstallationSetKind.BLOCKSET:
                            {
                                if (ContainsTargetLinkBS(iSetTornetecActive)
                                    && String.Compare(mInfo.MatlabRootDirectory,
                                        associatedMatlabRoot, true) == 0)
                                {
                                    ok = false;
                                }
                                break;
                            }
                        default:
                            break;
                    }
                }
                // Applied to every entry, including entries already turned off, so a failing
                // integration leaves all entries unconnectable.
                if(!PreconditionValidator.Instance.IsMatlabIntegrationWorkingProperly)
                {
                    ok = false;
                }
                // Written once per entry, after all checks.
                mInfo.IsMatlabInstallationConnectable = ok;
            }
        }

        /// <summary>
        /// True as soon as a product of the given set has the unique name tl_blockset, compared
        /// through ToLower. Both the connectability special case and ApplyToRelatedInstallationSets
        /// use it for BLOCKSET sets.
        /// </summary>
        private bool ContainsTargetLinkBS(IInstallationSet iSetActiveTornetec)
        {
            bool ret = false;
            foreach (IProduct iProduct in iSetActiveTornetec.Products)
            {
                if (iProduct.UniqueName.ToLower() == "tl_blockset")
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same lookup for the unique name tl_base, used for TARGETLINK sets.
        /// </summary>
        private bool ContainsTargetLink(IInstallationSet iSetActiveTornetec)
        {
            bool ret = false;
            foreach (IProduct iProduct in iSetActiveTornetec.Products)
            {
                if (iProduct.UniqueName.ToLower() == "tl_base")
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same lookup for the unique name modelcompare, used for MCT sets.
        /// </summary>
        private bool ContainsModelCompare(IInstallationSet iSetActiveTornetec)
        {
            bool ret = false;
            foreach (IProduct iProduct in iSetActiveTornetec.Products)
            {
                if (iProduct.UniqueName.ToLower() == "modelcompare")
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Rebuilds LicenseFileInfos from the set's license paths, with one entry per path in the
        /// order given, then selects the first entry or clears the selection when there is none.
        /// </summary>
        private void AssembleLicenseFileInfos(InstallationSetInfo instSet)
        {
            this.LicenseFileInfos.Clear();

            IEnumerable<string> licenseFiles = instSet.InstallationSet.LicenseFilePaths;
            // Copied into a list so the enumerable is evaluated only once.
            List<string> licenseFilesList = new List<string>(licenseFiles);

            this.listBox_Licenses.SelectedItem = null;
            foreach (string licenseFilePath in licenseFilesList)
            {
                LicenseFileInfo licenseFileInfo = new LicenseFileInfo(licenseFilePath);
                this.LicenseFileInfos.Add(licenseFileInfo);
            }

            if (this.LicenseFileInfos.Count > 0)
            {
                this.listBox_Licenses.SelectedItem = null; // reset selection
                this.listBox_Licenses.SelectedItem = this.LicenseFileInfos[0];
                this.listBox_Licenses.ScrollIntoView(this.LicenseFileInfos[0]);
            }
            else
            {
                this.listBox_Licenses.SelectedItem = null;
            }

            this.listBox_Licenses.UpdateLayout();

        }



        /// <summary>
        /// Adapt the content view custom to the installation set.
        /// </summary>
        private void AdaptCustomViewsForInstallationSet(IInstallationSet instSet)
        {
            // Remove old content
            foreach (TabItem tabItem in this.customTabItems)
            {
                // Each old custom tab is removed and its Content released. This detaches the
                // configurator's user control from the old tab, so the same control can later be
                // placed into a new tab.
                this.tabControl_InstallationSetContent.Items.Remove(tabItem);
                tabItem.Content = null;
            }
            this.customTabItems.Clear();

            // Add new content
            ISessionManagerUI ismUi = instSet as ISessionManagerUI;
            // Only sets that also implement ISessionManagerUI and expose configurations get custom
            // tabs. For other sets the method ends with the old tabs removed.
            if (ismUi == null || ismUi.CustomConfigurations == null)
            {
                return;
            }

            // Copied to a list so the configurations are enumerated once.
            List<ICustomConfigurator> customConfigurations = new List<ICustomConfigurator>(ismUi.CustomConfigurations);

            foreach (ICustomConfigurator customConfigurator in customConfigurations)
            {
                // A configurator is shown only if it is itself a UserControl and has a non-empty
                // display name. Otherwise it is logged and skipped, and the remaining
                // configurators are still processed.
                UserControl customConfigUsercontrol = customConfigurator as UserControl;
                if (customConfigUsercontrol == null)
                {
                    MessageHandler.Instance.WriteToLog(instSet.DisplayName + ": Custom Editor is not presented as the custom configurator is not a user control.", true);
                    continue;
                }
                if (String.IsNullOrEmpty(customConfigurator.DisplayName))
                {
                    MessageHandler.Instance.WriteToLog(instSet.DisplayName + ": Custom Editor is not presented as the display name is null or empty.", true);
                    continue;
                }
                TabItem ti = new TabItem();
                ti.Content = customConfigUsercontrol;
                ti.Header = customConfigurator.DisplayName;
                this.tabControl_InstallationSetContent.Items.Add(ti);
                this.customTabItems.Add(ti);
            }
        }

        /// <summary>
        /// Shows the MATLAB integration tab for the six kinds listed first. INTECRIO, SDF and
        /// AURIX_DEVELOPMENT_STUDIO depend on DependsOnMatlab, IsPyExtLess12 and IsAUDLess35
        /// respectively, and every other kind collapses the tab. ReInitView then moves the
        /// selection away if the selected tab was collapsed.
        /// </summary>
        private void SetMatlabIntegrationViewState(InstallationSetInfo instSet)
        {
            switch (instSet.InstallationSet.Type)
            {
                case InstallationSetKind.TORNETEC:
                case InstallationSetKind.RCP_HIL:
                case InstallationSetKind.TARGETLINK:
                case InstallationSetKind.BLOCKSET:
                case InstallationSetKind.MCT:
                case InstallationSetKind.COD_MM:
                    {
                        this.tabItem_MatlabIntegration.Visibility = Visibility.Visible;
                        break;
                    }
                case InstallationSetKind.INTECRIO:
                    {
                        if (instSet.DependsOnMatlab)
                        // Simulink File IO block is part of InstallationSet
                        {
                            this.tabItem_MatlabIntegration.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.tabItem_MatlabIntegration.Visibility = Visibility.Collapsed;
                        }
                        break;
                    }

                case InstallationSetKind.SDF:
                    {
                        if (!instSet.IsPyExtLess12)
                        {
                            this.tabItem_MatlabIntegration.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.tabItem_MatlabIntegration.Visibility = Visibility.Collapsed;
                        }
                        break;
                    }
                case InstallationSetKind.AURIX_DEVELOPMENT_STUDIO:
                    {
                        if (!instSet.IsAUDLess35)
                        {
                            this.tabItem_MatlabIntegration.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.tabItem_MatlabIntegration.Visibility = Visibility.Collapsed;
                        }
                        break;
                    }
                default:
                    {
                        this.tabItem_MatlabIntegration.Visibility = Visibility.Collapsed;
                        break;
                    }    
            }
        }

        /// <summary>
        /// Shows the TORNETEC integration tab only for TARGETLINK or MCT sets with IsMOCLess22 or
        /// IsTLLess33 true; every other case collapses it.
        /// </summary>
        private void AddTornetecIntegrationViewIfRequired(InstallationSetInfo instSet)
        {
            switch (instSet.InstallationSet.Type)
            {
                case InstallationSetKind.TARGETLINK:
                case InstallationSetKind.MCT:
                    {
                        if (instSet.IsMOCLess22 || instSet.IsTLLess33)
                        {
                            this.tabItem_TornetecIntegration.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.tabItem_TornetecIntegration.Visibility = Visibility.Collapsed;
                        }
                        break;
                    }
                default:
                    {
                        this.tabItem_TornetecIntegration.Visibility = Visibility.Collapsed;
                        break;
                    }
            }
        }
       

        #endregion

        #region Methods used to disable the user interface temporarily

        /// <summary>
        /// Execute the method doWork and report the status.
        /// </summary>
        /// <param name="doWork">Work to be done.</param>
        /// <param name="workDescription">Description.</param>
        /// <param name="runWorkerCompleted">Work to be done when the work is finished.</param>
        private void DoWorkAsyncronously(DoWorkEventHandler doWork, string workDescription, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            // Triggers reload of Product Table in Products tab
            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(false);

            // Start progress bar
            this.StartProgressBar(workDescription);

            // Execute work
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            // DoWork runs on a thread-pool thread. RunWorkerCompleted is raised on the thread that
            // called RunWorkerAsync, here the UI thread, which is why the completion handlers may
            // touch controls. An exception thrown in DoWork is caught by the worker and arrives as
            // e2.Error; it never reaches the caller's catch block.
            bw.DoWork += doWork;
            bw.RunWorkerCompleted += runWorkerCompleted;
            // Returns immediately, and the calling click handler goes on to its logging while the
            // work is still running.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Blocks input for the duration of a background action: a global wait cursor, the whole
        /// control disabled, and the progress grid showing the description. StopProgressBar undoes
        /// each of these steps, and every completion handler calls it first.
        /// </summary>
        private void StartProgressBar(string actionDescription)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            this.IsEnabled = false;

            this.textBlockActionDescription.Text = actionDescription;
            this.gridShowProgress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Stops showing progress bar and reenables all components.
        /// </summary>
        private void StopProgressBar()
        {
            this.textBlockActionDescription.Text = "";
            this.gridShowProgress.Visibility = Visibility.Collapsed;

            this.IsEnabled = true;

            // Null removes the global override, so elements show their own cursors again.
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Matches the signature of a window Closing handler. Closing is cancelled while the
        /// progress bar is visible, which is the case while a background action is running.
        /// </summary>
        internal void IsClosing(object sender, CancelEventArgs e)
        {
            if (this.progressBarAction.IsVisible)
            {
                e.Cancel = true;
            }
        }
        #endregion

        #region Buttons SessionManager
        /// <summary>
        /// Install the handlers for the button ... - DEACTIVATE
        /// </summary>
        private void buttonInstallationSetDeActivate_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation first; Cancel ends the handler before the selection or any
            // permission is checked.
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_ConfirmAction, "Deactivating"),
                torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            InstallationSetInfo instSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.Instance.WriteToLog("Internal: Cannot deactivate Installation Set: not selected.", true);
                return;
            }

            // Check corresponding property
            if (instSet.InstallationSet.CanUserDeactivate)
            {
                // The try covers only the work started on this thread. Failures inside the
                // background work reach cleanupDeactivation through e2.Error.
                try
                {
                    // if non-GUI exes are running, kill them
                    if (CheckForRunningPrograms() == false)
                    {
                        // The user cancelled while programs with a GUI were still running, so
                        // nothing is started.
                        return;
                    }

                    // Runs on the worker thread: deactivates the set, then recomputes the button
                    // states of all listed sets.
                    DoWorkEventHandler workDeactivation = delegate(object sender2, DoWorkEventArgs e2) {
                            instSet.InstallationSet.Deactivate();
                            this.RefreshButtonState();
                        };

                    string workDescription = Properties.Resources.Info_DuringDeactivateInstSet;

                    // Runs on the UI thread after the work: re-enables the control and the tabs,
                    // then reports. On failure IsActive is left unchanged.
                    RunWorkerCompletedEventHandler cleanupDeactivation = delegate(object sender2, RunWorkerCompletedEventArgs e2) {
                        this.StopProgressBar();
                        // Triggers reload of Product Table in Products tab
                        ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);

                        if (e2.Error != null)
                        {
                            string message = String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_DeactivationInstSetFailed, instSet.DisplayName);
                            MessageHandler.Instance.WriteExceptionToLog(message, e2.Error, false);
                            this.NotifyUserActionCompleted(message);
                            return;
                        }

                        // Setting IsActive here corrects what the display shows once the action
                        // ends.
                        this.UpdateIsActive(instSet, false);

                        this.NotifyUserActionCompleted(String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_DeactivationInstSetCompleted, instSet.DisplayName));
                    };

                    // ShowRestrictedFunctionality and the log entry below run right after the work
                    // has started, not after it has finished.
                    this.DoWorkAsyncronously(workDeactivation, workDescription, cleanupDeactivation);

                    ApplicationState.Instance.AppWindow.ShowRestrictedFunctionality();

                    MessageHandler.Instance.WriteToLog("Deactivation of Installation Set: '" + instSet.DisplayName + "'", false);

                }
                catch (Exception ex)
                {
                    string message = String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_DeactivationInstSetFailed, instSet.DisplayName);
                    MessageHandler.Instance.WriteExceptionToLog(message, ex, false);
                    this.NotifyUserActionCompleted(message);
                }

            }
            else
            {
                MessageHandler.Instance.WriteToLog("Internal: Deactivation of Installation Set: '" + instSet.DisplayName + "' triggered even though not allowed.", true);
            }
        }

        /// <summary>
        /// After refreshing the validator, recomputes the root map, IsActive and the four button
        /// states for every listed set, with the same rules as CollectInstallationSetInfos. Because
        /// the indexer is used, a repeated root silently overwrites the earlier entry instead of
        /// being reported.
        /// </summary>
        private void RefreshButtonState()
        {
            this.root2InstallationSet.Clear();

            PreconditionValidator.Instance.Refresh();

            bool isAdmin = PreconditionValidator.Instance.HasUserAdminRights;
            bool isSystemReboot = PreconditionValidator.Instance.IsSystemRebootRequired;

            foreach (InstallationSetInfo instSetInfo in this.InstallationSetInfos)
            {
                this.root2InstallationSet[instSetInfo.RootDirectory] = instSetInfo.InstallationSet;
                instSetInfo.IsActive = instSetInfo.InstallationSet.IsActive;

                if (!isAdmin || isSystemReboot)
                {
                    instSetInfo.SetButtonState(false, false, false, false);
                }
                else
                {
                    bool restoreToFactoryAllowed = instSetInfo.InstallationSet.CanRestoreToFactorySettings;
                    if (instSetInfo.IsRCPAndHIL)
                    {
                        if (!instSetInfo.InstallationSet.IsActive)
                        {
                            restoreToFactoryAllowed = false;
                        }
                    }
                    instSetInfo.SetButtonState(
                        instSetInfo.InstallationSet.CanRemove,
                        restoreToFactoryAllowed,
                        instSetInfo.InstallationSet.CanActivate,
                        instSetInfo.InstallationSet.CanUserDeactivate);
                }
            }
         }

        /// <summary>
        /// Refreshes status, then shows msg. If a reboot is now required, all set actions are
        /// turned off. An admin is asked whether to reboot now; Yes calls SystemService.Reboot, and
        /// a failed reboot is reported. A non-admin only gets msg followed by the reboot notice.
        /// </summary>
        private void NotifyUserActionCompleted(string msg)
        {
            // status information
            PreconditionValidator.Instance.Refresh();
            ApplicationState.Instance.AppWindow.ShowRestrictedFunctionality();

            bool isSystemReboot = PreconditionValidator.Instance.IsSystemRebootRequired;
            if (isSystemReboot)
            {
                this.DisableInstallationSetActions();

                if (PreconditionValidator.Instance.HasUserAdminRights)
                {
                    string msgReboot = torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootRequiredIsAdmin;
                    // For admins the two texts are joined with a space; the non-admin branch
                    // concatenates them directly.
                    msgReboot = string.Format("{0} {1}", msg, msgReboot);
                    MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(msgReboot,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (!SystemService.Reboot())
                        {
                            MessageHandler.Instance.WriteToLogAndDisplay(torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootFailed,
                                torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                    }
                }
                else
                {
                    string msgReboot = torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootRequiredIsNotAdmin;
                    msgReboot = msg + msgReboot;
                    MessageHandler.Instance.WriteToLogAndDisplay(msgReboot,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay(msg, torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Turns off all four actions for every listed set. Only RefreshButtonState or
        /// CollectInstallationSetInfos turn them back on.
        /// </summary>
        private void DisableInstallationSetActions()
        {
            foreach (InstallationSetInfo instSet in this.InstallationSetInfos)
            {
                instSet.SetButtonState(false, false, false, false);
            }
        }

        /// <summary>
        /// Install the handlers for the button ... - ACTIVATE
        /// </summary>
        private void buttonInstallationSetActivate_Click(object sender, RoutedEventArgs e)
        {
            // Same confirmation step as for deactivation; Cancel ends the handler.
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_ConfirmAction, "Activating"),
                torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            InstallationSetInfo instSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.Instance.WriteToLog("Internal: Cannot activate Installation Set: not selected.", true);
                return;
            }


            // Check corresponding property
            if (instSet.InstallationSet.CanActivate)
            {
                try
                {
                    // if non-GUI exes are running, kill them
                    if (CheckForRunningPrograms() == false)
                    {
                        return;
                    }

                    // Same structure as deactivation: the work runs on the worker thread, followed
                    // by a button refresh, and cleanup runs on the UI thread.
                    DoWorkEventHandler workActivation = delegate(object sender2, DoWorkEventArgs e2) {
                        instSet.InstallationSet.Activate();
                        this.RefreshButtonState();
                    };

                    string workDescription = Properties.Resources.Info_DuringActivation;

                    RunWorkerCompletedEventHandler cleanupActivation = delegate(object sender2, RunWorkerCompletedEventArgs e2)
                    {
                        this.StopProgressBar();
                        // Triggers reload of Product Table in Products tab
                        ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);

                        if (e2.Error != null)
                        {
                            MessageHandler.Instance.WriteExceptionToLog("Activation of Installation Set: '" + instSet.DisplayName + "' failed.",
                                e2.Error, false);
                            this.NotifyUserActionCompleted(String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_ActivationInstSetFailed, instSet.DisplayName));
                            return;
                        }

                        // Updates this set and, for an RCP/HIL set, marks the other RCP/HIL sets
                        // inactive, so the associations below are handled on the updated state.
                        this.UpdateIsActive(instSet, true);

                        // Runs after IsActive has been updated; it does nothing for sets whose
                        // type is not TORNETEC.
                        this.ActivateTornetecHandleMatlabAssociations(instSet);
                        this.NotifyUserActionCompleted(
                            String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_ActivationInstSetCompleted, instSet.DisplayName)
                            );                       
                    };

                    this.DoWorkAsyncronously(workActivation, workDescription, cleanupActivation);

                    ApplicationState.Instance.AppWindow.ShowRestrictedFunctionality();

                    MessageHandler.Instance.WriteToLog("Activation of Installation Set: '" + instSet.DisplayName + "'", false);

                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Activation of Installation Set: '" + instSet.DisplayName + "' failed.",
                        ex, false);
                    this.NotifyUserActionCompleted(String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_ActivationInstSetFailed, instSet.DisplayName));
                }

            }
            else
            {
                MessageHandler.Instance.WriteToLog("Internal: Activation of Installation Set: '" + instSet.DisplayName + "' triggered even though not allowed.", true);
            }
        }
        /// <summary>
        /// Assumes at most one RCP/HIL set is active: activating one marks all other RCP/HIL sets
        /// inactive, and deactivating one leaves the others as they are.
        /// </summary>
        private void UpdateIsActive(InstallationSetInfo instSet, bool isActive)
        {
            instSet.IsActive = isActive;
            if (instSet.IsRCPAndHIL)
            {
                foreach (InstallationSetInfo found in this.InstallationSetInfos)
                {
                    if (found != instSet && found.IsRCPAndHIL)
                    {
                        // Example: activating RCP/HIL set A while B is active gives B false.
                        // Deactivating A computes B && true, which leaves B as it was.
                        found.IsActive = found.IsActive && !isActive;
                    }
                }
            }
        }

        /// <summary>
        /// Restores the selected set to factory settings after confirmation, following the same
        /// background pattern as activation and deactivation.
        /// </summary>
        private void buttonResetToFactoryDefaults_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_ConfirmAction, "Resetting"),
                torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            InstallationSetInfo instSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.Instance.WriteToLog("Internal: Cannot deactivate Installation Set: not selected.", true);
                return;
            }

            // Check corresponding property
            if (instSet.InstallationSet.CanRestoreToFactorySettings)
                {
                    try
                    {
                        // if non-GUI exes are running, kill them
                        if (CheckForRunningPrograms() == false)
                        {
                            // Here a cancelled running-program check is also logged as an internal
                            // message.
                            MessageHandler.Instance.WriteToLog("Internal: Restore to factory settings triggerd though not possible.", true);
                            return;
                        }

                        DoWorkEventHandler workReset = delegate(object sender2, DoWorkEventArgs e2) {
                            // Runs on the worker thread. Button states are recomputed afterwards,
                            // so restore and activate availability reflect the set's new state.
                            instSet.InstallationSet.RestoreToFactorySettings();
                            this.RefreshButtonState();
                        };

                        string workDescription = Properties.Resources.Info_DuringRestoreFactorySettings;

                        // IsActive is not touched here; the button states come from
                        // RefreshButtonState in the work handler.
                        RunWorkerCompletedEventHandler cleanupReset = delegate(object sender2, RunWorkerCompletedEventArgs e2) {
                            this.StopProgressBar();
                            // Triggers reload of Product Table in Products tab
                            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);

                            if (e2.Error != null)
                            {
                                MessageHandler.Instance.WriteExceptionToLog("Restoring factory settings of Installation Set: '" + instSet.DisplayName + "' failed.", e2.Error, false);
                                this.NotifyUserActionCompleted("Restoring factory settings of installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.");
                                return;
                            }

                            string msg = "Factory settings of installation set '" + instSet.DisplayName + "' have been restored.";
                            this.NotifyUserActionCompleted(msg);
                        };

                        this.DoWorkAsyncronously(workReset, workDescription, cleanupReset);

                        ApplicationState.Instance.AppWindow.ShowRestrictedFunctionality();

                        MessageHandler.Instance.WriteToLog("Restore to factory settings triggerd for Installation Set: '" + instSet.DisplayName + "'",
                            false);
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Restoring factory settings of Installation Set: '" + instSet.DisplayName + "' failed.", ex, false);
                        string msgError = "Restoring factory settings of installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                        this.NotifyUserActionCompleted(msgError);
                    }
                }
        }



        /// <summary>
        /// Looks up running processes by the given name and starts nothing if any are found.
        /// Otherwise it starts the file with the given arguments and the optional working
        /// directory, and returns Process.Start's result. Any exception is logged and yields false.
        /// </summary>
        private bool StartExternalProcess(string nameOfFile, string arguments, string workingDir)
        {
            bool ret = false;
            try
            {
                Process[] pr = System.Diagnostics.Process.GetProcessesByName(nameOfFile);
                if (pr.Length == 0)
                {
                    Process p = new Process();
                    p.StartInfo.FileName = nameOfFile;
                    p.StartInfo.Arguments = arguments;
                    if (!string.IsNullOrWhiteSpace(workingDir))
                    {
                        p.StartInfo.WorkingDirectory = workingDir;
                    }
                    ret = p.Start();
                    // Disposing only releases this Process object's resources; the started program
                    // keeps running.
                    p.Dispose();
                }
            }
            catch (Exception e)
            {
                MessageHandler.Instance.WriteExceptionToLog("Launching '" + nameOfFile + "' failed. Possibly the file does not exist at the specified location.",
                    e, true);
            }
            return ret;
        }

        /// <summary>
        /// Removes the selected set after confirmation. Unlike the other actions, it checks the
        /// info's CanRemove and calls Remove on the info, and no button refresh runs afterwards.
        /// </summary>
        private void buttonRemoveInstallationSet_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                String.Format(torneTec.SessionManagerGUI.Properties.Resources.Msg_ConfirmAction, "Removing"),
                torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            InstallationSetInfo instSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if (instSet == null)
            {
                MessageHandler.Instance.WriteToLog("Internal: Cannot remove Installation Set: not selected.", true);
                return;
            }

            // Check corresponding property
            if (instSet.CanRemove)
                {
                    try
                    {
                        // if non-GUI exes are running, kill them
                        if (CheckForRunningPrograms() == false)
                        {
                            MessageHandler.Instance.WriteToLog("Internal: 'Remove' triggered for Installation Set though not possible.", true);
                            return;
                        }

                        // Remove
                        DoWorkEventHandler workRemove = delegate(object sender2, DoWorkEventArgs e2) {
                            // Runs on the worker thread. The info is removed from the list only in
                            // the completion handler, on the UI thread.
                            instSet.Remove();
                        };

                        string workDescription = Properties.Resources.Info_DuringRemoveInstSet;

                        RunWorkerCompletedEventHandler cleanupRemove = delegate(object sender2, RunWorkerCompletedEventArgs e2) {
                            this.StopProgressBar();
                            // Triggers reload of Product Table in Products tab
                            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionSessionManager(true);

                            if (e2.Error != null)
                            {
                                MessageHandler.Instance.WriteExceptionToLog("Removing the Installation Set: '" + instSet.DisplayName + "' failed.", e2.Error, false);
                                this.NotifyUserActionCompleted("Removing the installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.");
                                return;
                            }

                            // On success the info is dropped and the first remaining set is
                            // selected, which triggers ReInitView through the selection change.
                            this.ClearCurrentInstallationSet(instSet);

                            string msg = "The installation set '" + instSet.DisplayName + "' has been removed.";
                            this.NotifyUserActionCompleted(msg);
                        };

                        // ShowRestrictedFunctionality is not called right after starting here;
                        // NotifyUserActionCompleted calls it when the work ends.
                        this.DoWorkAsyncronously(workRemove, workDescription, cleanupRemove);

                        MessageHandler.Instance.WriteToLog("'Remove' triggered for Installation Set: '" + instSet.DisplayName + "'",
                            false);
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Removing the Installation Set: '" + instSet.DisplayName + "' failed.", ex, false);
                        string msgError = "Removing the installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                        this.NotifyUserActionCompleted(msgError);
                    }
                }
            }

        /// <summary>
        /// Works in two phases. First, the programs in ExecutablesWithGUI are looked up; while any
        /// are running, the user is shown their names and asked to close them. OK repeats the check
        /// and Cancel returns false, so the loop ends only when none run. Second, every process
        /// named in ExecutablesWithoutGUI is killed, and true is returned.
        /// </summary>
        private bool CheckForRunningPrograms()
        {
            IList<string> executableNameList = ApplicationState.Instance.ExecutablesWithGUI;
            List<string> found = new List<string>();

            do
            {
                found.Clear();
                // The two blank lines separate the resource text, which is inserted at the front,
                // from the list of names that follows.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine();
                foreach (string exeName in executableNameList)
                {
                    Process[] ps = Process.GetProcessesByName(exeName);
                    if (ps.Length > 0)
                    {
                        found.Add(exeName);
                        sb.AppendLine(exeName);
                    }
                }
                if (found.Count > 0)
                {
                    string msg = torneTec.SessionManagerGUI.Properties.Resources.IM_CheckRunningPrograms;
                    sb.Insert(0, msg);
                    msg = sb.ToString();
                    MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(msg,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                    if (result == MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                }
            } while (found.Count > 0);

            executableNameList = ApplicationState.Instance.ExecutablesWithoutGUI;
            foreach (string exeName in executableNameList)
            {
                Process[] ps = Process.GetProcessesByName(exeName);
                foreach (Process p in ps)
                {
                    try
                    {
                        // A failing Kill, for example on a process that has already exited or is
                        // not accessible, is ignored so the remaining processes are still handled.
                        p.Kill();
                    }
                    catch
                    {
                    }
                }

            }
            return true;
        }




        /// <summary>
        /// Removes the info. With none left, the list selection and all dependent lists are
        /// cleared; otherwise the first entry in collection order is selected.
        /// </summary>
        private void ClearCurrentInstallationSet(InstallationSetInfo instSet)
        {
            this.InstallationSetInfos.Remove(instSet);
            if (this.InstallationSetInfos.Count == 0)
            {
                this.listBoxInstallationSets.SelectedItem = null;
                this.LicenseFileInfos.Clear();
                this.ClearMatlabIntegrationInfos();
                ProductViewModel.Clear();
            }
            else
            {
                this.listBoxInstallationSets.SelectedItem = this.InstallationSetInfos[0];
                this.listBoxInstallationSets.ScrollIntoView(this.InstallationSetInfos[0]);
            }
        }

        /// <summary>
        /// The two lists are always cleared together, so the availability check box never moves
        /// entries left over from a previous set.
        /// </summary>
        private void ClearMatlabIntegrationInfos()
        {
            this.MatlabIntegrationInfos.Clear();
            this.unconnectableMatlabInstallations.Clear();
        }
        #endregion

       
        #region Handling of RadioButton preferredMatlabRelease
            private void radioButtonPreferredMatlab_Unchecked(object sender, RoutedEventArgs e)
            {
                RadioButton rb = sender as RadioButton;
                if(rb == null)
                {
                    return;
                }
                BindingExpression bindingExpresion = rb.GetBindingExpression(RadioButton.IsCheckedProperty);
                // ReSharper disable UnusedVariable
                object ml = bindingExpresion.DataItem;
                // ReSharper restore UnusedVariable

            }
            /// <summary>
            /// Takes the MatlabIntegrationInfo the radio button is bound to, marks it checked and
            /// stores it as the preferred installation through PreferredMatlabHandler.
            /// </summary>
            private void radioButtonPreferredMatlab_Checked(object sender, RoutedEventArgs e)
            {
                RadioButton rb = sender as RadioButton;
                if(rb == null)
                {
                    return;
                }
                BindingExpression bindingExpresion = rb.GetBindingExpression(RadioButton.IsCheckedProperty);
                MatlabIntegrationInfo ml = bindingExpresion.DataItem as MatlabIntegrationInfo;
                ml.IsChecked = true;
                PreferredMatlabHandler prefferedMatlabHandler = new PreferredMatlabHandler();
                prefferedMatlabHandler.SetPreferredMatlabInstallationAndSave(ml);
            }
        #endregion

        #region CheckBox checkBoxStartProductsWithMatlab CHECKED / UNCHECKED
            /// <summary>
            /// Selects the row whose box was checked, then lets PreferredMatlabHandler decide
            /// whether the preferred installation has to change.
            /// </summary>
            private void checkBoxStartProductsWithMatlab_Checked(object sender, RoutedEventArgs e)
            {
                CheckBox cb = sender as CheckBox;
                if(cb == null)
                {
                    return;
                }

                // Access the Binding of the control
                BindingExpression bindingExpresion = cb.GetBindingExpression(CheckBox.IsCheckedProperty);
                MatlabIntegrationInfo ml = bindingExpresion.DataItem as MatlabIntegrationInfo;
                if (cb.IsChecked == true)
                {
                    this.listBox_MlIntegration.SelectedItem = ml;
                }
                PreferredMatlabHandler prefferedMatlabHandler = new PreferredMatlabHandler();
                prefferedMatlabHandler.UpdatePreferredMatlabInstallationIfRequired(ml);
            }

            /// <summary>
            /// Selects the row whose box was cleared, drops its preferred flag if it was set, then
            /// asks PreferredMatlabHandler to choose a new preferred installation.
            /// </summary>
            private void checkBoxStartProductsWithMatlab_Unchecked(object sender, RoutedEventArgs e)
            {
                CheckBox cb = sender as CheckBox;

                if(cb == null)
                {
                    return;
                }

                // Access the Binding of the control
                BindingExpression bindingExpresion = cb.GetBindingExpression(CheckBox.IsCheckedProperty);
                MatlabIntegrationInfo ml = bindingExpresion.DataItem as MatlabIntegrationInfo;
                if (cb.IsChecked == false)
                {
                    this.listBox_MlIntegration.SelectedItem = ml;
                }
                if (ml.IsPreferred)
                {
                    ml.IsPreferred = false;
                }
                PreferredMatlabHandler prefferedMatlabHandler = new PreferredMatlabHandler();
                prefferedMatlabHandler.SetNewPreferredMatlabInstallation(ml);
            }
            #endregion

        #region Method updates the view

        /// <summary>
        /// IUpdateView entry point: rebuilds the view for whatever set is selected in
        /// listBoxInstallationSets.
        /// </summary>
        public void Update()
        {
            this.ReInitView(this.listBoxInstallationSets);
        }

        #endregion

        #region Methods used for the "Matlab Integration"-part

        /// <summary>
        /// Selects the row whose box was checked, by its index in TornetecClassicInfos, and
        /// integrates that entry. Unchecked does the same with Disintegrate.
        /// </summary>
        private void checkBoxTlIntegration_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;

            if(cb == null)
            {
                return;
            }

            if (cb.IsChecked == true)
            {
                // Access the BindingExpression of the control
                BindingExpression bindingExpresion = cb.GetBindingExpression(CheckBox.IsCheckedProperty);
                TornetecClassicInfo tl = bindingExpresion.DataItem as TornetecClassicInfo;
                this.listBox_TornetecIntegration.SelectedIndex = TornetecClassicInfos.IndexOf(tl);
                tl.Integrate();
            }
        }

        private void checkBoxTlIntegration_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;

            if (cb == null)
            {
                return;
            }

            if (cb.IsChecked == false)
            {
                // Access the BindingExpression of the control
                BindingExpression bindingExpresion = cb.GetBindingExpression(CheckBox.IsCheckedProperty);
                TornetecClassicInfo tl = bindingExpresion.DataItem as TornetecClassicInfo;
                this.listBox_TornetecIntegration.SelectedIndex = TornetecClassicInfos.IndexOf(tl);
                tl.Disintegrate();
            }
        }

        /// <summary>
        /// Runs the clear-and-lock handler for every set linked to the activated TORNETEC set
        /// through its MATLAB association.
        /// </summary>
        private void ActivateTornetecHandleMatlabAssociations(InstallationSetInfo info)
        {
            HandleMatlabAssociation fctPtr = new HandleMatlabAssociation(this.ClearAndLockMatlabAssociationforInstallationSet);
            this.ApplyToRelatedInstallationSets(info, fctPtr);
        }

        private void DeactivateTornetecHandleMatlabAssociations(InstallationSetInfo info)
        {
            HandleMatlabAssociation fctPtr = new HandleMatlabAssociation(this.UnlockMatlabAssociationforInstallationSet);
            this.ApplyToRelatedInstallationSets(info, fctPtr);
        }

        /// <summary>
        /// Walks from a TORNETEC set to the sets that share its MATLAB installation. The set must
        /// have exactly one associated MATLAB root: none returns silently, and more than one is
        /// logged and returns. Each root directory associated with that MATLAB root that is also in
        /// root2InstallationSet is passed to func, provided its type is TARGETLINK, BLOCKSET or MCT
        /// and the TORNETEC set contains the matching product.
        /// </summary>
        private void ApplyToRelatedInstallationSets(InstallationSetInfo info, HandleMatlabAssociation func)
        {
            // type must be torneTec installation
            if (info.InstallationSet.Type != InstallationSetKind.TORNETEC)
            {
                return;
            }

            // Possible torneTec Installations, that might be affected are: 
            // RCP and HIL Sessions, which are potentially connected to simulink, since they build code based on
            // Model Compare, or Target Link with Block sets.
            // Hence, when the associated Matlab is activated, then it will likely to be disconnected, as long, as the
            // torneTec Installation is references by other torneTec Installations. 

            try
            {
                {
                    // Matlab Installations related to the current torneTec installation
                    IList<string> matlabInstList = mim.GetAssociatedMatlabInstallations(info.InstallationSet.RootDirectory);
                    // Example: with two associated MATLAB roots, no related set is touched.
                    if (matlabInstList.Count > 1)
                    {
                        MessageHandler.Instance.WriteToLog(string.Format("torneTec Installation '{0}' with more than one associated MATLAB installations.",
                            info.InstallationSet.RootDirectory), true);
                        return;
                    }
                    else if (matlabInstList.Count < 1)
                    {
                        return;
                    }
                    // Any non-tornetec Installation set related to the current matlab installation
                    string installPathMatlabAssociated = matlabInstList[0];
                    IList<string> torneTecIdsAssociatedList = mim.GetAssociatedInstallationsSets(installPathMatlabAssociated);
                    // Looking for torneTec Installation Sets referencing the Matlab installation.
                    foreach (string root in torneTecIdsAssociatedList)
                    {
                        // The lookup matches only exactly the same root string, because the map's
                        // keys are compared case-sensitively.
                        if (this.root2InstallationSet.ContainsKey (root))
                        {
                            IInstallationSet relatedInstallationSet = this.root2InstallationSet[root];
                            switch (relatedInstallationSet.Type)
                            {
                                case InstallationSetKind.TARGETLINK:
                                    {
                                        if (ContainsTargetLink(info.InstallationSet))
                                        {
                                            func(info.InstallationSet, relatedInstallationSet,
                                                installPathMatlabAssociated);
                                        }
                                        break;
                                    }
                                case InstallationSetKind.BLOCKSET:
                                    {
                                        if (ContainsTargetLinkBS(info.InstallationSet))
                                        {
                                            func(info.InstallationSet, relatedInstallationSet,
                                                installPathMatlabAssociated);
                                        }
                                        break;
                                    }
                                case InstallationSetKind.MCT:
                                    {
                                        if (ContainsModelCompare(info.InstallationSet))
                                        {
                                            func(info.InstallationSet, relatedInstallationSet,
                                                installPathMatlabAssociated);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        break;
                                    }
                            }
                        }
                    }
                }
                
            }
            catch(Exception e)
            {
                // Any failure during the walk is logged and ends it; sets already handled stay
                // handled.
                MessageHandler.Instance.WriteExceptionToLog(
                    string.Format("Handling associated Matlab Installations for torneTec Installation '{0}' failed.",
                info.InstallationSet.RootDirectory), e, true);
            }

        }

        /// <summary>
        /// For the related set, clears its integration with the given MATLAB root, provided its
        /// associations include that root (compared ignoring case) and it is currently integrated
        /// with it. The set's other associated roots are left alone.
        /// </summary>
        private void ClearAndLockMatlabAssociationforInstallationSet(IInstallationSet iSetTornetec, 
            IInstallationSet iSetMlRelated, string associatedMatlabRoot)
        {
            try
            {
                {
                    string dspInstRoot = iSetMlRelated.RootDirectory;
                    IList<string> matlabRootsOfTornetec = mim.GetAssociatedMatlabInstallations(dspInstRoot);
                    foreach (string mlAssocRoot in matlabRootsOfTornetec)
                    {
                        if ((mlAssocRoot.Equals(associatedMatlabRoot, StringComparison.InvariantCultureIgnoreCase))
                            && mim.IsIntegrated(dspInstRoot, associatedMatlabRoot))
                        {
                            mim.ClearIntegratedAndSave(dspInstRoot, associatedMatlabRoot);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                MessageHandler.Instance.WriteExceptionToLog(
                    string.Format("Clearing the Matlab Installations '{0}' for InstallationSet '{1}' failed.",
                associatedMatlabRoot, iSetMlRelated.RootDirectory), e, true);
            }
        }

        private void UnlockMatlabAssociationforInstallationSet(IInstallationSet iSetTornetec, 
            IInstallationSet iSetMlRelated, string associatedMatlabRoot)
        {
            // Nothing may be done in case of setting ML integration, since the integration
            // needs again being performed. 
        }

        #endregion



        #region EventHandler used to open a specified Directory

        // Open the directory the installation set is placed in.  
        private void listBoxInstallationSets_DoubleClick(object sender, RoutedEventArgs e)
        {
            // The sender is the ListBoxItem the handler is attached to; the root of the set it
            // holds is opened in Explorer.
            ListBoxItem dataItem = sender as ListBoxItem;
            if (dataItem == null)
            {
                return;
            }

            InstallationSetInfo instSet = dataItem.Content as InstallationSetInfo;
            if (instSet == null)
            {
                return;
            }

            DirectoryInfo dir = new DirectoryInfo(instSet.RootDirectory);

            // A missing root is only logged, and Explorer is started anyway.
            if (!dir.Exists)
            {
                MessageHandler.Instance.WriteToLog("Internal: Installation Set root does not exist: '" + dir.FullName + "'.", true);
            }

            // Passes the folder with Explorer's /root switch; the name check in
            // StartExternalProcess decides whether anything is started.
            if (!this.StartExternalProcess("explorer.exe", "/root," + dir.FullName, null))
            {
                MessageHandler.Instance.WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }


        /// <summary>
        /// Opens the folder that contains the selected license file. A missing file is logged, and
        /// Explorer still starts with the file's directory.
        /// </summary>
        private void menuItemContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            LicenseFileInfo fileInfo = this.listBox_Licenses.SelectedItem as LicenseFileInfo;
            if(fileInfo == null)
            {
                return;
            }

            FileInfo file = new FileInfo(fileInfo.Path);

            if (!file.Exists)
            {
                MessageHandler.Instance.WriteToLog("Internal: License file does not exist: '" + file.FullName + "'.", true);
            }

            if (!this.StartExternalProcess("explorer.exe", "/root," + file.DirectoryName, null))
            {
                MessageHandler.Instance.WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        /// <summary>
        /// A missing root ends this handler silently, and a failed start is not logged here.
        /// </summary>
        private void menuItemInstSetRoot_Click(object sender, RoutedEventArgs e)
        {
            InstallationSetInfo info = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
            if(info == null)
            {
                return;
            }

            DirectoryInfo dir = new DirectoryInfo(info.RootDirectory);

            if (!dir.Exists)
            {
                return;
            }

            this.StartExternalProcess("explorer.exe", "/root," + dir.FullName, null);
        }

        /// <summary>
        /// Opens the selected MATLAB root in Explorer; a missing root is logged and Explorer is
        /// still started.
        /// </summary>
        private void menuItemMatlabRootFolder_Click(object sender, RoutedEventArgs e)
        {
            MatlabIntegrationInfo matlabInfo = this.listBox_MlIntegration.SelectedItem as MatlabIntegrationInfo;
            if (matlabInfo == null)
            {
                return;
            }

            DirectoryInfo matlabRootDir = new DirectoryInfo(matlabInfo.MatlabRootDirectory);

            if (!matlabRootDir.Exists)
            {
                MessageHandler.Instance.WriteToLog("Internal: MATLAB root does not exist: '" + matlabRootDir.FullName + "'.", true);
            }

            if (!this.StartExternalProcess("explorer.exe", "/root," + matlabRootDir.FullName, null))
            {
                MessageHandler.Instance.WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        /// <summary>
        /// Starts matlab.exe from the bin folder under the selected MATLAB root, with the user's
        /// Personal (Documents) folder as working directory.
        /// </summary>
        private void menuItemOpenMatlab_Click(object sender, RoutedEventArgs e)
        {
            MatlabIntegrationInfo matlabInfo = this.listBox_MlIntegration.SelectedItem as MatlabIntegrationInfo;
            if (matlabInfo == null)
            {
                return;
            }

            DirectoryInfo matlabRootDir = new DirectoryInfo(matlabInfo.MatlabRootDirectory);

            if (!matlabRootDir.Exists)
            {
                MessageHandler.Instance.WriteToLog("Internal: MATLAB root does not exist: '" + matlabRootDir.FullName + "'.", true);
            }

            if (!this.StartExternalProcess(matlabInfo.MatlabRootDirectory + "\\bin\\matlab.exe", "", Environment.GetFolderPath(Environment.SpecialFolder.Personal)))
            {
                MessageHandler.Instance.WriteToLog("Internal: Launching matlab.exe failed.", true);
            }
        }
        #endregion

        #region Checkbox CheckBoxAvailableMatlabInstallations Checked/UnChecked 
        /// <summary>
        /// Unchecked shows everything: the entries kept aside are appended to the listed ones, and
        /// Checked removes them again. Which entries were kept aside was decided by
        /// AssembleMatlabIntegrationInfos under the box state at that time.
        /// </summary>
        private void checkBoxAvailableMatlabInstallations_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (MatlabIntegrationInfo unconnectableMatlabInstallation in this.unconnectableMatlabInstallations)
            {
                this.MatlabIntegrationInfos.Add(unconnectableMatlabInstallation);
            }
        }

        private void checkBoxAvailableMatlabInstallations_Checked(object sender, RoutedEventArgs e)
        {
            foreach (MatlabIntegrationInfo unconnectableMatlabInstallation in this.unconnectableMatlabInstallations)
            {
                this.MatlabIntegrationInfos.Remove(unconnectableMatlabInstallation);
            }
        }
        #endregion

        #region UserControl Loaded/Unloaded methods

        /// <summary>
        /// This function's name is referenced within an xaml file. It loads the license file settings
        /// </summary>
        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // The license files tab appears only in verbose mode.
            if (ApplicationState.Instance.Verbose)
            {
                this.tabItem_LicenseFiles.Visibility = Visibility.Visible;
            }
            else
            {
                this.tabItem_LicenseFiles.Visibility = Visibility.Collapsed;
            }
            // Sorting is set up on Loaded. Then the first set in the sorted view is selected,
            // which triggers ReInitView.
            this.SetSortingOrderOfListboxes();

            // The selection is cleared first so that selecting the same first item again still
            // raises SelectionChanged when the control is loaded again.
            if (this.listBoxInstallationSets.Items != null && this.listBoxInstallationSets.Items.Count > 0)
            {
                this.listBoxInstallationSets.SelectedItem = null;
                this.listBoxInstallationSets.SelectedItem = this.listBoxInstallationSets.Items[0];
                this.listBoxInstallationSets.ScrollIntoView(this.listBoxInstallationSets.Items[0]);
            }
            else
            {
                this.listBoxInstallationSets.SelectedItem = null;
            }
        }
        /// <summary>
        /// This function's name is referenced within an xaml file. It sets a filter to filter products
        /// </summary>
        private void textBoxProductFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning the filter again on each text change makes the view evaluate every item
            // against the current text.
            this.listBox_Products.Items.Filter = new Predicate<object>(NameFilter);
        }

        /// <summary>
        /// Case-insensitive substring match on DisplayName, done through ToLower on both sides. An
        /// empty or whitespace filter, a non-product item or a product without a display name is
        /// always shown. Example: the filter text lib shows a product named LibCore.
        /// </summary>
        public bool NameFilter(object item)
        {
            bool shouldShow = true;

            ProductViewModel p = item as ProductViewModel;
            if (p != null && !String.IsNullOrWhiteSpace(this.textBoxProductFilter.Text))
            {
                if (!String.IsNullOrWhiteSpace(p.DisplayName))
                {
                    shouldShow = p.DisplayName.ToLower().Contains(this.textBoxProductFilter.Text.ToLower());
                }
            }
            return shouldShow;
        }
        #endregion

        #region Selectable Expander Cetegories

        /// <summary>
        /// Shows an installation set unless its Hide flag is set; items of any other type are
        /// hidden.
        /// </summary>
        public bool InstallationSetFilter(object item)
        {
            InstallationSetInfo installatioSet = item as InstallationSetInfo;
            return ((installatioSet != null) ? !installatioSet.Hide : false);
        }

        /// <summary>
        /// A collapsed group is tinted light gray only if it holds the selected set.
        /// </summary>
        private void categoryExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            Expander expander = sender as Expander;

            if (expander == null)
            {
                return;
            }

            SetExpanderBackgroundAccordingSelection(expander, Colors.LightGray);
        }

        /// <summary>
        /// An expanded group gets a transparent background either way.
        /// </summary>
        private void categoryExpander_Expanded(object sender, RoutedEventArgs e)
        {
            Expander expander = sender as Expander;

            if (expander == null)
            {
                return;
            }

            SetExpanderBackgroundAccordingSelection(expander, Colors.Transparent);
        }

        /// <summary>
        /// Resets the background to transparent, then applies newColor only if the expander's group
        /// contains the list's selected set. Example: collapsing the group that holds the selected
        /// set turns it light gray, while collapsing any other group leaves it transparent.
        /// </summary>
        private void SetExpanderBackgroundAccordingSelection(Expander expander, Color newColor)
        {
            SetExpanderBackGround(expander, Colors.Transparent);

            if (expander.HasHeader)
            {
                CollectionViewGroup group = expander.Header as CollectionViewGroup;
                if (group != null && group.Items != null)
                {
                    foreach (object itemTemp in group.Items)
                    {
                        InstallationSetInfo item = itemTemp as InstallationSetInfo;
                        if (item != null)
                        {
                            // Check if selected.
                            if (this.listBoxInstallationSets.SelectedItem == item)
                            {
                                SetExpanderBackGround(expander, newColor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new brush is created on each call, so no brush instance is shared between expanders.
        /// </summary>
        private static void SetExpanderBackGround(Expander expander, Color newColor)
        {
            SolidColorBrush colorBrush = new SolidColorBrush();
            colorBrush.Color = newColor;
            expander.Background = colorBrush;
        }


        private void categoryExpander_Selected(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// When an element directly inside a collapsed expander is unselected, that expander's
        /// highlight is removed.
        /// </summary>
        private void categoryExpander_Unselected(object sender, RoutedEventArgs e)
        {
            // Check if a child has been selected top highlight the parent 
            FrameworkElement fe = e.Source as FrameworkElement;
            if (fe != null)
            {
                Expander expander = fe.Parent as Expander;
                if (expander != null && !expander.IsExpanded)
                {
                    SetExpanderBackGround(expander, Colors.Transparent);
                }
            }
        }


        #endregion

        #region Save user annotations

        /// <summary>
        /// Writes the Hide flags when the control is unloaded; stored entries are overwritten with
        /// the current values.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            InstallationSetUserAnnotation.SaveUserAnnotations(this.InstallationSetInfos);
        } 
        #endregion

        #region Restore user annotations
        /// <summary>
        /// Restores the Hide flags from the settings file each time the control loads. If nothing
        /// can be read, entries with Hide false are written for all sets, and the sets' own flags
        /// are left as they are.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InstallationSetUserAnnotation.LoadUserAnnotations(this.InstallationSetInfos);
        }
        #endregion

        #region Invoked events overwrite already processed events
        // Handles events that have been alreay processed.
        // See for instance: 
        // http://windowsclient.net/blogs/faqs/archive/2007/02/23/how-to-handle-an-already-handled-routed-event-in-wpf.aspx
        // Used to handle single selection if the Control is nested in a ListBox.
        // When in edit mode the click selects the item, when not the double click event cannot
        // be handled, since the event is marked as having been handledalready. 
        protected void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selects the ListBoxItem whose content received keyboard focus, so clicking into a
            // control inside a row also selects that row. The cast throws if the handler is
            // attached to anything other than a ListBoxItem.
            ListBoxItem item = (ListBoxItem)sender;
            item.IsSelected = true;
        }

        // Same issue as in select item
        protected void SaveAnnotations(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Saves the annotations whenever the element losing focus is a TextBox.
            if (e.OldFocus is TextBox)
            {
                InstallationSetUserAnnotation.SaveUserAnnotations(this.InstallationSetInfos);
            }
        }
        #endregion
    }
}
