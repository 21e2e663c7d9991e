/*
 * A WPF user control that lists MATLAB installations found by a MatlabIntegrationManager. It lets
 * the user add installations by a typed or browsed folder path, toggle the dSMatlabHook
 * integration per installation, and remove entries. The constructor fills the MRU path list from
 * application settings, then enumerates installations into MlInstallations through
 * AssembleMatlabInstallations and AddToViewIfRequired, then sorts the list and selects the first
 * row. User-entered paths pass IsValidMatlabInstallationPath before an install service is created,
 * and accepted paths feed the MRU list, which is written back to settings on the parent's closing
 * event or when cleared. Hook changes go through the install service of the selected
 * MatlabInstallationInfo, whose UI state changes only after the service call succeeds.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using torneTec.Common.Matlab;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Exceptions;
using torneTec.SessionManagerGUI.Utils;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.Validator;

namespace torneTec.SessionManagerGUI.MatlabInstallationsView
{
    /// <summary>
    /// Data model for the matlab installation view
    /// </summary>
    public partial class MatlabInstallationsView : UserControl, IUpdateView, INotifyPropertyChanged
    {
         #region Private members

        /// <summary>
        /// Stores the MATLAB Installation Manager instance.
        /// </summary>
        private MatlabIntegrationManager mim = new MatlabIntegrationManager();

        /// <summary>
        /// Backing field of CurrentMatlabPath; menuItemClearMlMru_Click writes it directly, which
        /// skips both the change notification and the validation done by the setter.
        /// </summary>
        private string currentMatlabPath = null;

        #endregion Private members

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MatlabInstallationsView"/> class.
        /// </summary>
        public MatlabInstallationsView(ISessionManager sessionManager)
        {
            // Both collections are created before InitializeComponent, while the MRU list is
            // loaded only after it, because LoadSettingsToMRU writes to comboBox_MatlabPath, a
            // named element that exists only once InitializeComponent has run.
            this.MlInstallations = new ObservableCollection<MatlabInstallationInfo>();
            this.MruMatlabPaths = new ObservableCollection<string>();

            this.InitializeComponent();

            this.LoadSettingsToMRU();
            this.AssembleMatlabInstallations();

            // Sorting is applied after the installations are added, but a sorted view orders every
            // item whenever it arrived, so Items[0] below is the entry with the lowest Release,
            // not the first one enumerated.
            this.SetSortingOrderOfListboxes();

            if (this.listBoxMatlabInstallations.Items.Count > 0)
            {
                this.listBoxMatlabInstallations.SelectedItem = null;
                this.listBoxMatlabInstallations.SelectedItem = this.listBoxMatlabInstallations.Items[0];
                this.listBoxMatlabInstallations.ScrollIntoView(this.listBoxMatlabInstallations.Items[0]);
            }
            else
            {
                this.listBoxMatlabInstallations.SelectedItem = null;
            }
        }

        /// <summary>
        /// Set the sorting order of the MATLAB installations listbox
        /// </summary>
        private void SetSortingOrderOfListboxes()
        {
            // Clearing first keeps repeated calls from stacking duplicate sort keys.
            this.listBoxMatlabInstallations.Items.SortDescriptions.Clear();

            // Keys apply in order, each breaking ties left by the ones before: two entries with
            // the same Release and MatlabVersion are ordered by BitVersion, and only then by root
            // directory. The strings are property names on MatlabInstallationInfo resolved at
            // runtime, so renaming one of those properties requires updating these strings.
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Release", System.ComponentModel.ListSortDirection.Ascending));
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("MatlabVersion", System.ComponentModel.ListSortDirection.Ascending));
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("BitVersion", System.ComponentModel.ListSortDirection.Ascending));
            this.listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("MatlabRootDirectory", System.ComponentModel.ListSortDirection.Ascending));
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Read straight from the PreconditionValidator singleton on every get; no change
        /// notification is raised for it, so a bound control only sees the value read when the
        /// binding evaluates.
        /// </summary>
        public bool IsTornetecMatlabIntegrationInstalled
        {
            get { return PreconditionValidator.Instance.IsTornetecMatlabIntegrationInstalled; }
        }

        /* MatlabInstallationInfo for listbox. */
        public ObservableCollection<MatlabInstallationInfo> MlInstallations { get; set; }

        /* Recently used MATLAB installation paths. */
        public ObservableCollection<string> MruMatlabPaths { get; set; }

        //Matlab Integration
        public string CurrentMatlabPath
        {
            get { return currentMatlabPath; }
            // The field is stored and PropertyChanged raised before validation, so a non-empty
            // invalid path stays stored, and observers have already seen it, when the
            // SessionManagerException is thrown. IsValidMatlabInstallationPath is the first
            // operand of the condition, so it runs, and sets the status message, for every value;
            // null or empty values pass without an exception.
            set 
            {
                currentMatlabPath = value;
                this.OnPropertyChanged("CurrentMatlabPath");
                if (!IsValidMatlabInstallationPath(value) && !string.IsNullOrWhiteSpace(value))
                {
                    throw new SessionManagerException("Not a valid MATLAB installation path.");
                }
            }
        }

        /// <summary>
        /// Plain auto-property without change notification; it is written as a side effect of
        /// IsValidMatlabInstallationPath and reset in the combo box selection handler.
        /// </summary>
        public string CurrentMatlabPathValidationStatusMessage { get; set; }

        #endregion Properties        

        #region Methods
        
        /// <summary>
        /// Enumerates installed Matlab instances on the system and writes it in matlab installation view.
        /// </summary>
        private void AssembleMatlabInstallations()
        {
            // An exception from enumeration or from creating an install service is logged and ends
            // the loop, so installations after the failing one are not added, while those already
            // added stay in MlInstallations.
            try
            {
                // Consider in GUI only those installations that have an *existing* entity dSMatlabHook.m
                IList<string> installations = this.mim.GetMatlabInstallations(MatlabPlatformFilter.ExistingDSMatlabHook);
                // Each enumerated path goes through AddToViewIfRequired, so during assembly a
                // newly listed installation is also passed to AddMatlabInstallationAndSave
                // whenever the precondition validator reports a working integration.
                foreach (string installationPath in installations)
                {
                    IInstallService isvc = this.mim.CreateInstallService(installationPath);
                    this.CreateMatlabInstallationInfo(isvc);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed assembling matlab installations for view: ", ex, true);
            }
        }

        //Matlab Install: Keeps recently used Matlab Installation paths in a list.
        private void MRUHandler(string newPath)
        {
            // Holds at most four paths, oldest first. A path already present is ignored and keeps
            // its position; the comparison is exact and case-sensitive, so the same folder typed
            // with different casing counts as new. Example: with A, B, C, D stored, adding E
            // removes A and yields B, C, D, E.
            if (!this.MruMatlabPaths.Contains(newPath))
            {
                if (this.MruMatlabPaths.Count >= 4)
                {
                    this.MruMatlabPaths.RemoveAt(0);
                }

                this.MruMatlabPaths.Add(newPath);
            }
        }
        //Loads all the stored MatlabPaths from Settings.settings into MruMatlabPath List
        private void LoadSettingsToMRU()
        {
            // The setting holds the paths joined by semicolons, as written by SaveMRUToSettings.
            // Empty segments are skipped, so "C:\A;;C:\B" yields two entries, and no limit of four
            // is applied while loading.
            String storedMatlabPath = torneTec.SessionManagerGUI.Properties.Settings.Default.MruMatlabPath;
            if (storedMatlabPath != "")
            {
                string[] Lines = storedMatlabPath.Split(';');             //Splits the complete path-string into single Path-strings  
                foreach (string singlePath in Lines)
                {
                    if (singlePath != "")
                    {
                        this.MruMatlabPaths.Add(singlePath);
                    }
                }
            }

            if (this.MruMatlabPaths.Count > 0)
            {
                // Index 0 is the oldest path, since MRUHandler appends new paths at the end, and
                // it is shown in the combo box at start.
                this.comboBox_MatlabPath.Text = MruMatlabPaths[0];
            }
        }
        //Saves all stored MatlabPaths into Settings file
        private void SaveMRUToSettings()
        {
            // Joins the paths with semicolons and drops the trailing one: A and B become "A;B;"
            // and then "A;B". An empty list saves an empty string, which LoadSettingsToMRU reads
            // back as no paths. A path containing a semicolon would be split apart on the next
            // load.
            string path = string.Empty;
            foreach (string singleMatlabPath in this.MruMatlabPaths)            //Every Matlab path will be concatened to a string                   
            {
                path += singleMatlabPath;                                       // Matlab path 
                path += ";";                                                    // Seperator for splitting the complete string into single strings
            }
            if (path.Length>0)
                path = path.Remove(path.Length - 1);                           // Remove last useless seperator ";"

            torneTec.SessionManagerGUI.Properties.Settings.Default.MruMatlabPath = path;         //Save the MatlabPath to settings
            // Save persists the user settings so the next start's LoadSettingsToMRU finds them;
            // without it the assignment above lasts only for this run.
            torneTec.SessionManagerGUI.Properties.Settings.Default.Save();                       //Stored Matlabpath will be loaded at program-start
        }

        /// <summary>
        /// Create a MatlabInstallationInfo
        /// </summary>
        /// <param name="installService">Contains information of a MATLAB installation</param>
        private void CreateMatlabInstallationInfo(IInstallService installService)
        {
            MatlabInstallationInfo instInfo = new MatlabInstallationInfo(installService);
            this.AddToViewIfRequired(instInfo);
        }

        /// <summary>
        /// Add the Info, with the install service to the GUI, if it is not yet assembled there.
        /// </summary>
        /// <param name="mlInfo"></param>
        private void AddToViewIfRequired(MatlabInstallationInfo mlInfo)
        {
            // Installations are identified by MatlabRootFullPath compared case-insensitively, so
            // the same root reached with different casing is treated as already present.
            MatlabInstallationInfo alreadyIntegratedInfo = null;

            //Check wheather the installation is already added to the view.
            foreach (MatlabInstallationInfo info in this.MlInstallations)
            {
                if (info.InstallService.MatlabRootFullPath.Equals(mlInfo.InstallService.MatlabRootFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    alreadyIntegratedInfo = info;
                }
            }

            if (alreadyIntegratedInfo == null)
            {
                // The entry is added to the view and its UI state initialised before persistence
                // is attempted, so it stays listed even when saving fails or is skipped for
                // missing access rights.
                this.MlInstallations.Add(mlInfo);   // add the installation to the listbox.
                mlInfo.InitializeUIState();

                //Add the matlab installation to the stored installations.
                if (PreconditionValidator.Instance.IsMatlabIntegrationWorkingProperly)
                {
                    try
                    {
                        // Save failures are logged rather than thrown, so one failing installation
                        // does not stop AssembleMatlabInstallations from adding the rest.
                        this.mim.AddMatlabInstallationAndSave(mlInfo.InstallService.MatlabRootFullPath);
                        MessageHandler.Instance.WriteToLog("Added new Matlab installation.", false);
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Adding new Matlab installation failed.", ex, true);
                    }
                }
                else
                {
                    MessageHandler.Instance.WriteToLog("Adding new Matlab installation omitted due to insufficient file access rights.", true);
                    return;
                }
            }
            else
            {   //Installation has been integrated before
                MessageHandler.Instance.WriteToLog("Trying to add an already added instance of a Matlab installation.", false);
                //Show the matlab installation that is already added, in the view
                this.listBoxMatlabInstallations.SelectedItem = alreadyIntegratedInfo;
                return;
            }
        }

        private void AddMatlabInstallationByPath(string path)
        {
            // Only a verified root is turned into an install service and recorded in the MRU list;
            // an invalid path shows an error message and leaves MlInstallations and the MRU list
            // untouched. A valid path is recorded in the MRU list even when AddToViewIfRequired
            // finds it already listed.
            if (this.IsValidMatlabInstallationPath(path))
            {
                IInstallService installService = this.mim.CreateInstallService(path);
                this.CreateMatlabInstallationInfo(installService);
                this.MRUHandler(path);
            }
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay(String.Format(Properties.Resources.Msg_InvalidMatlabInstallationPath, path), 
                    Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error,false);
            }
        }

        /// <summary>
        /// Returns true only for an existing directory whose install service verifies it as a
        /// MATLAB installation. Each failing branch stores a status message, one text for empty or
        /// missing folders and another for existing folders that fail verification, while success
        /// leaves the previous message in place.
        /// </summary>
        private bool IsValidMatlabInstallationPath(string path)
        { 
            bool pathIsValid = false;
            if (String.IsNullOrEmpty(path))
            {
                CurrentMatlabPathValidationStatusMessage = Properties.Resources.Info_InvalidMatlabInstallationPath;
                return false;
            }

            // Check if it is a MATLAB Installation Root Directory
            var dirInfo = new DirectoryInfo(path);
            if (dirInfo.Exists)
            {
                var service = this.mim.CreateInstallService(path);
                if (service.VerifyMatlabInstallation())
                {
                    pathIsValid = true;
                }
                else
                {
                    CurrentMatlabPathValidationStatusMessage = Properties.Resources.Info_InvalidMatlabInstallationPath_1;
                }
            }
            else
            {
                CurrentMatlabPathValidationStatusMessage = Properties.Resources.Info_InvalidMatlabInstallationPath;
            }
            return pathIsValid;
        }

        #endregion Methods

        #region UserActions

        /// <summary>
        /// Eventhandler for event ClosingWindow raised by the Parent main view. This is used to save any critical
        /// data before the application closes.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="e">Event argument.</param>
        internal void IsClosing(object sender, CancelEventArgs e)
        {
            // SaveMRUToSettings is called only here and from the clear menu item, so MRU additions
            // are persisted when the parent raises its closing event.
            this.SaveMRUToSettings();
        }

        #region EventHandlers

        private void HandleUserRequestToDeleteMatlabIntegrationEntry()
        {
            // The target comes from the list box selection rather than from an argument, so both
            // the remove button and the Delete key act on the currently selected row.
            MatlabInstallationInfo selectedMatlabInstallation = this.listBoxMatlabInstallations.SelectedItem as MatlabInstallationInfo;
            if (selectedMatlabInstallation == null)
            {
                MessageHandler.Instance.WriteToLog("Internal: Could not determine the MATLAB installation to be removed.", true);
                return;
            }

            // First, remove the integration if required
            if (selectedMatlabInstallation.InstallService.IsDSMatlabHookInstalled)
            {
                if (selectedMatlabInstallation.InstallService.CanRemoveDsMatlabHook)
                {
                    // The hook is removed before the entry, so a removed entry never leaves a hook
                    // behind. When removal is not allowed or fails, the entry is kept and the user
                    // is told.
                    this.UninstallDSMatlabHook(selectedMatlabInstallation);
                    // UninstallDSMatlabHook catches its own exceptions, so the hook state is read
                    // again here to learn whether removal actually happened.
                    if (!selectedMatlabInstallation.InstallService.IsDSMatlabHookInstalled)
                    {
                        this.PerformUserRequestToDeleteMatlabIntegrationEntry(selectedMatlabInstallation);
                    }
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_RemoveMatlabHook, 
                        Properties.Resources.IM_CaptionInstallationManager, 
                            MessageBoxButton.OK, MessageBoxImage.Information, true);  
                }
            }
            else
            {
                this.PerformUserRequestToDeleteMatlabIntegrationEntry(selectedMatlabInstallation);
            }
        }

        private void PerformUserRequestToDeleteMatlabIntegrationEntry(MatlabInstallationInfo info)
        {
            // The entry leaves the view before the stored list is updated; if saving the removal
            // fails, only a log entry records it and the row stays gone from the view.
            this.MlInstallations.Remove(info);
            try
            {
                this.mim.RemoveMatlabInstallationAndSave(info.InstallService.MatlabRootFullPath);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to remove custom MATLAB installation '{0}'", 
                    info.InstallService.MatlabRootFullPath), ex, true);
            }
        }

        private void buttonMatlabIntegration_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the hook on the selected installation: an installed hook is removed, and on
            // that path the associated torneTec products are also cleared; a missing hook is
            // added. When the install service does not allow the change, only a warning is shown.
            MatlabInstallationInfo selectedMatlabInstallation = this.listBoxMatlabInstallations.SelectedItem as MatlabInstallationInfo;
            if (selectedMatlabInstallation == null)
            {
                MessageHandler.Instance.WriteToLog("Internal: Selected Matlab Installation could not be identified.", true);
                return;
            }
            if (selectedMatlabInstallation.InstallService.IsDSMatlabHookInstalled)
            {
                if (selectedMatlabInstallation.InstallService.CanRemoveDsMatlabHook)
                {
                    this.UninstallDSMatlabHook(selectedMatlabInstallation);
                    this.ClearAssociatedTornetecProducts(selectedMatlabInstallation);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_CannotRemoveDsMatlabHook,
                        Properties.Resources.IM_CaptionInstallationManager, 
                            MessageBoxButton.OK, MessageBoxImage.Warning, false);  
                }
            }
            else
            {
                if (selectedMatlabInstallation.InstallService.CanAddDsMatlabHook)
                {
                    this.InstallDSMatlabHook(selectedMatlabInstallation);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_CannotAddDsMatlabHook,
                        Properties.Resources.IM_CaptionInstallationManager, 
                            MessageBoxButton.OK, MessageBoxImage.Warning, false);  
                }
            }
        }

        private void ClearAssociatedTornetecProducts(MatlabInstallationInfo mlInfo)
        {
            // A separate MatlabIntegrationManager is created here and hides the field; the same
            // instance is passed to PreferredMatlabHandler below.
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            // This lookup is outside the try block, so its exceptions reach the caller. Inside the
            // loop, the first failing set ends the clearing and the remaining sets are not
            // processed.
            var setPaths = mim.GetAssociatedInstallationsSets(mlInfo.MatlabRootDirectory);
            try
            {
                foreach (string setPath in setPaths)
                {
                    mim.ClearIntegratedAndSave(setPath, mlInfo.MatlabRootDirectory);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(
                    "Failed when clearing associated torneTec products for matlab installation: " + mlInfo.MatlabRootDirectory,
                    ex, true);
            }
            // Runs after the try block, so the preferred MATLAB is reinitialised whether or not
            // clearing every set succeeded.
            var preferMatlabHandler = new PreferredMatlabHandler(mim);
            preferMatlabHandler.ReInitializePreferredMatlab();
        }

        private void InstallDSMatlabHook(MatlabInstallationInfo mlInfo)
        {
            try
            {
                // Status and action text change only after AddDsMatlabHook returns; if it throws,
                // the info keeps its previous state, the user sees a warning and the exception
                // goes to the log.
                mlInfo.InstallService.AddDsMatlabHook();
                mlInfo.SetIntegrationStatus(true);
                mlInfo.SetActionText(true);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_CannotAddDsMatlabHook,
                    Properties.Resources.IM_CaptionInstallationManager, 
                        MessageBoxButton.OK, MessageBoxImage.Warning, false);   
                MessageHandler.Instance.WriteExceptionToLog("Adding MATLAB hook failed.", ex, true);
            }
        }

        private void UninstallDSMatlabHook(MatlabInstallationInfo mlInfo)
        {
            try
            {
                // Same pattern as installing: a failure leaves the displayed state unchanged and
                // is not rethrown, so callers read IsDSMatlabHookInstalled to learn the outcome.
                mlInfo.InstallService.RemoveDsMatlabHook();
                mlInfo.SetIntegrationStatus(false);
                mlInfo.SetActionText(false);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_CannotRemoveDsMatlabHook,
                    Properties.Resources.IM_CaptionInstallationManager, 
                        MessageBoxButton.OK, MessageBoxImage.Warning, false);
                MessageHandler.Instance.WriteExceptionToLog("Removing MATLAB hook failed.", ex, true);
            }
        }

        private void buttonRemoveIntegration_Click(object sender, RoutedEventArgs e)
        {
            this.HandleUserRequestToDeleteMatlabIntegrationEntry();
        }

        // Focus entering a row's button selects that row, so the buttons act on the row they sit in.
        private void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
        {
            ((ListBoxItem)sender).IsSelected = true;
        }

        private void listBoxMatlabInstallations_KeyUp(object sender, KeyEventArgs e)
        {
            // The Delete key on the list starts the same removal path as the remove button.
            if (Key.Delete == e.Key)
            {
                this.HandleUserRequestToDeleteMatlabIntegrationEntry();
            }
        }

        private void comboBox_MatlabPath_KeyUp(object sender, KeyEventArgs e)
        {
            if (Key.Enter == e.Key)
            {                   
                // Enter submits CurrentMatlabPath rather than reading comboBox_MatlabPath.Text, so
                // the path used is whatever the property holds at that moment.
                this.AddMatlabInstallationByPath(this.CurrentMatlabPath);
            }
        }

        private void buttonAddMatlabIntegration_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts at My Computer when no path is current, otherwise it preselects
            // the current path. On OK the chosen folder is written into the combo box text and
            // added like a typed path, including validation and MRU recording.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.Description = "Select the Matlab Installation root directory, to integrate torneTec Software in a Matlab Installation:";
            if (string.IsNullOrEmpty(this.CurrentMatlabPath))
                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
            else
                folderBrowserDialog.SelectedPath = this.CurrentMatlabPath;
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.comboBox_MatlabPath.Text = folderBrowserDialog.SelectedPath;
                this.AddMatlabInstallationByPath(folderBrowserDialog.SelectedPath);
            }
        }

        #endregion EventHandlers

        #endregion UserActions

        #region IUpdateView Member

        public void Update()
        {
            // Rebuilds the list from a fresh enumeration only, so entries added earlier by path
            // reappear only if the manager's enumeration returns them.
            this.MlInstallations.Clear();
            this.AssembleMatlabInstallations();
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string property)
        {
            // Without subscribers the event field is null, so the call does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion

        private void comboBox_MatlabPath_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The message is cleared first; for a single newly selected path it becomes that path
            // when valid, or the validation text set by IsValidMatlabInstallationPath when not. A
            // change that adds no item leaves it empty.
            this.CurrentMatlabPathValidationStatusMessage = "";
            if (e.AddedItems.Count == 1)
            {
                String selectedItem = e.AddedItems[0] as String;
                if (IsValidMatlabInstallationPath(selectedItem))
                {
                    this.CurrentMatlabPathValidationStatusMessage = selectedItem;
                }
            }
        }

        private void listBoxMatlabInstallation_DoubleClick(object sender, RoutedEventArgs e)
        {
            ListBoxItem senderListBoxItem = sender as ListBoxItem;
            if (null == senderListBoxItem)
                return;

            MatlabInstallationInfo info = senderListBoxItem.Content as MatlabInstallationInfo;
            if (null == info)
                return;
            
            // A missing root is only logged; explorer.exe is still launched with the /root switch
            // for that path.
            DirectoryInfo mlRootDirInfo = new DirectoryInfo(info.MatlabRootDirectory);
            if (!mlRootDirInfo.Exists)
            {
                MessageHandler.Instance.WriteToLog("Internal: MATLAB root does not exist: '" + mlRootDirInfo.FullName + "'.", true);
            }            

            if (!this.StartExternalProcess("explorer.exe", "/root," + mlRootDirInfo.FullName))
            {
                MessageHandler.Instance.WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        private bool StartExternalProcess(String nameOfFile, String arguments)
        {
            bool started = false;

            try
            {
                // The process is started only when GetProcessesByName finds no running process
                // under the given name; otherwise nothing is launched and false is returned.
                // Disposing the Process object releases only the handle, not the started program.
                // Any exception is logged and also yields false.
                System.Diagnostics.Process[] runningProcesses = System.Diagnostics.Process.GetProcessesByName(nameOfFile);
                if (0 == runningProcesses.Length)
                {
                    System.Diagnostics.Process process = new System.Diagnostics.Process()
                    {
                        StartInfo = { FileName = nameOfFile, Arguments = arguments }
                    };
                    started = process.Start();
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(
                    "Launching '" + nameOfFile + "' failed. Possibly the file does not exist at the specified location.",
                    ex, true);
            }

            return started;
        }

        private void menuItemClearMlMru_Click(object sender, RoutedEventArgs e)
        {
            // Writes the backing field, so no PropertyChanged is raised and the setter's
            // validation is skipped; the MRU list is emptied and the empty list is saved at once
            // rather than on the closing event.
            this.currentMatlabPath = String.Empty;
            this.MruMatlabPaths.Clear();
            this.SaveMRUToSettings();
        }
    }
}
