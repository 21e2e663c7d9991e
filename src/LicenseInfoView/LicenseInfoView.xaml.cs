/*
 * Code-behind for a WPF license management control with several tabs: a key-disk tree of files
 * added to a keystore, a runtime license grid, network license server settings, MAC addresses and
 * connected dongles. The constructor binds each tab's collection to a static Table owned by a
 * view-model class, so most handlers call static view-model methods and then refresh a grid. Long
 * actions run through DoWorkAsyncronously, which disables the tab items and shows a progress
 * overlay. Every completion handler then has to call StopProgressBar and re-enable the tab items
 * itself. Per-row checkbox edits feed the three SelectAll properties, which raise PropertyChanged
 * for the header checkboxes bound to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using torneTec.SessionManagerGUI;
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using System.Text;
using Microsoft.Win32;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using System.Diagnostics.CodeAnalysis;
using DevExpress.Xpf.Grid;
using DevExpress.Data;
using DevExpress.Xpf.Core;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public partial class LicenseInfoView : UserControl, IUpdateView, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Used only to pass into the ConfigurePromoteAndAddLicenses dialogs opened by the two
        /// renew-and-add handlers; nothing else in the control reads it.
        /// </summary>
        private ISessionManager sessionManager;

        /// <summary>
        /// The view models own the data, so this constructor only wires the control to their shared
        /// collections and sets the starting selection state before the XAML is built.
        /// </summary>
        public LicenseInfoView(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;

            // These properties hold references to the view models' static collections, not new
            // collections. Rows added or removed through static methods such as
            // KeyDiskViewModel.Add or Clear therefore appear in the bound grids without
            // reassigning anything. The properties raise no change notification, so they are set
            // before InitializeComponent, where the XAML bindings first read them.
            this.KeyTable = InstallationKeyInfo.Table;
            this.RuntimeTable = RuntimeLicenseInfo.Table;
            this.KeyDiskTable = KeyDiskViewModel.Table;
            this.RuntimeLicenseTable = RuntimeLicenseViewModel.Table;
            this.NetworkLicenseTable = NetLicenseViewModel.Table;
            this.MacAddressTable = MacAddressViewModel.Table;
            this.DongleTable = DongleViewModel.Table;

            // Everything starts unselected: the network select-all flag is set to false and every
            // runtime license row is deselected, so the rows match the default false of
            // SelectAllRuntimeLic.
            this.SelectAllNetLic = false;
            RuntimeLicenseViewModel.SetIsSelectedForAll(false);

            InitializeComponent();
        }

        public ObservableCollection<DongleViewModel> DongleTable { get; set; }

        public ObservableCollection<InstallationKeyInfo> KeyTable { get; set; }

        public ObservableCollection<RuntimeLicenseInfo> RuntimeTable { get; set; }

        public ObservableCollection<ConfigurationInfo> ConfigurationInfos { get; set; }

        public ObservableCollection<KeyDiskViewModel> KeyDiskTable { get; set; }

        public ObservableCollection<RuntimeLicenseViewModel> RuntimeLicenseTable { get; set; }

        public ObservableCollection<NetLicenseViewModel> NetworkLicenseTable { get; set; }

        public ObservableCollection<MacAddressViewModel> MacAddressTable { get; set; }

        #region IUpdateView Members

        /// <summary>
        /// Satisfies IUpdateView without doing any work. Data changes reach the grids through the
        /// shared observable collections and the explicit RefreshData calls in the handlers.
        /// </summary>
        public void Update()
        {
            return;
        }

        #endregion

        /// <summary>
        /// Lets the user pick one or more license files and adds each one to the keystore on a
        /// background worker. The MRU setting is written and saved before the dialog result is
        /// checked, so a cancelled dialog also stores whatever StoreLastDirectory returns for it.
        /// The surrounding try/catch only covers starting the worker. Exceptions thrown inside the
        /// worker arrive in the completion handler through RunWorkerCompletedEventArgs and are
        /// reported by WorkerFailed.
        /// </summary>
        private void buttonAddFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_LicenseFilesFilter;
            fileDialog.Multiselect = true;
            fileDialog.InitialDirectory = torneTec.SessionManagerGUI.Utils.MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastKeyStoreAddFile);

            bool? showDialogResult = fileDialog.ShowDialog();

            // save the path for next time
            Properties.Settings.Default.LastKeyStoreAddFile = torneTec.SessionManagerGUI.Utils.MruPathAccessor.StoreLastDirectory(showDialogResult, Properties.Settings.Default.LastKeyStoreAddFile, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (showDialogResult == true)
            {
                try
                {
                    // FileNames is read on the worker thread after the dialog has closed, so only
                    // the names it stored are used. Files are added one by one, so an exception on
                    // the third of five files leaves the first two in the keystore and skips the
                    // rest.
                    DoWorkAsyncronously((object a, DoWorkEventArgs b) =>
                        {
                            foreach (string filePath in fileDialog.FileNames)
                            {
                                MessageHandler.Instance.WriteToLog(String.Format("Adding file '{0}'", filePath), false);
                                AddToKeyStoreAndDisplay(filePath);
                            }
                        },
                        "Adding file(s) to Keystore...",
                        (object a, RunWorkerCompletedEventArgs b) =>
                        {
                            // RunWorkerCompleted is raised on the UI thread that started the
                            // worker, so controls can be touched directly here. The overlay comes
                            // off and the tab items are re-enabled before the message box. The
                            // tree is refreshed afterwards so newly added rows appear.
                            StopProgressBar();
                            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                            if (MessageHandler.Instance.WorkerFailed(b, "Adding file(s) to Keystore failed."))
                            {
                                NotifyUserActionCompleted("Adding file(s) to Keystore failed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Adding file(s) to Keystore completed.");
                            }
                            this.treeListControlKeyDisk.RefreshData();
                        }
                    );
                }
                catch (Exception ex)
                {
                    string actionDescription = "Adding file(s) to Keystore failed.";
                    MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, false);
                    NotifyUserActionCompleted(actionDescription);
                }
            }

            return;
        }

        /// <summary>
        /// Add a file to the Keystore and display it in KeyStore tab.
        /// </summary>
        /// <param name="fileName"></param>
        private void AddToKeyStoreAndDisplay(string fileName)
        {
            bool alreadyExists;
            // Called on the worker thread for each chosen file. KeyStore.Add returns the cache
            // index of the entry and reports through alreadyExists whether the file was already
            // stored. A duplicate gets no second tree row, and no error is raised for it.
            string cacheIndex = KeyStore.Instance.Add(fileName, out alreadyExists);
            if(!alreadyExists)
            {
                KeyStoreItem item = KeyStore.Instance.GetById(cacheIndex);

                // KeyDiskViewModel.Add changes a collection bound to the tree, and that has to
                // happen on the UI thread. The change is therefore marshalled through the tree's
                // Dispatcher with a synchronous Invoke, so the worker waits until the row exists
                // before it moves to the next file.
                this.treeListControlKeyDisk.Dispatcher.Invoke(
                       DispatcherPriority.Normal,
                       new Action (
                           delegate
                           {
                                KeyDiskViewModel.Add(item);
                           }
                       ));
            }

            return;
        }

        /// <summary>
        /// Logs the text and shows it in an information box with only an OK button. The background
        /// actions use it for both their success and their failure results.
        /// </summary>
        private void NotifyUserActionCompleted(string msg)
        {
            MessageHandler.Instance.WriteToLogAndDisplay(msg, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
        }

        /// <summary>
        /// Prepares the UI for a long action and starts a fresh BackgroundWorker for it. The
        /// caller's completion handler is responsible for undoing this setup by calling
        /// StopProgressBar and re-enabling the tab items. Otherwise the control stays disabled
        /// under a wait cursor. RunWorkerAsync returns at once, so a caller's try/catch only sees
        /// failures in this setup, not in the work itself.
        /// </summary>
        private void DoWorkAsyncronously(DoWorkEventHandler doWork, string workDescription, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(false);
            StartProgressBar(workDescription);

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += doWork;
            worker.RunWorkerCompleted += runWorkerCompleted;

            // Both handlers are attached before the worker starts, so the completion handler runs
            // even when doWork throws.
            worker.RunWorkerAsync();
        }

        #region Progress Bar stuff

        /// <summary>
        /// Start the progress bar control with text that describes the current action.
        /// </summary>
        /// <param name="actionDescription"></param>
        private void StartProgressBar(string actionDescription)
        {
            // Mouse.OverrideCursor applies to the whole application, and disabling this control
            // blocks input to all of its tabs until StopProgressBar reverses each step.
            Mouse.OverrideCursor = Cursors.Wait;
            this.IsEnabled = false;
            this.textBlockActionDescription.Text = actionDescription;
            this.gridShowProgress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Stop the progress bar control.
        /// </summary>
        private void StopProgressBar()
        {
            // Undoes StartProgressBar. Setting OverrideCursor to null hands cursor choice back to
            // the individual elements.
            this.textBlockActionDescription.Text = "";
            this.gridShowProgress.Visibility = Visibility.Collapsed;
            this.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }

        #endregion

        #region Keystore stuff

        /// <summary>
        /// Exports the whole keystore to the chosen file on a worker. The worker writes the
        /// captured local success, and the completion handler reads it. RunWorkerCompleted is only
        /// raised after DoWork returns, so the handler sees the worker's value. Completion is
        /// reported only if the worker threw nothing and Export returned true.
        /// </summary>
        private void buttonExportKeystore_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_KeystoreFilesFilter;
            fileDialog.InitialDirectory = torneTec.SessionManagerGUI.Utils.MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastKeyStoreExportPath);
            fileDialog.CheckPathExists = true;

            bool? showDialogResult = fileDialog.ShowDialog();

            // save the path for next time
            Properties.Settings.Default.LastKeyStoreExportPath = torneTec.SessionManagerGUI.Utils.MruPathAccessor.StoreLastDirectory(showDialogResult, Properties.Settings.Default.LastKeyStoreExportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (showDialogResult == true)
            {
                try
                {
                    bool success = true;

                    // The file name is read from the dialog object inside the lambda, after
                    // ShowDialog has returned, so it is the path the user confirmed.
                    DoWorkAsyncronously((object a, DoWorkEventArgs b) =>
                        {
                            MessageHandler.Instance.WriteToLog(String.Format("Exporting keystore to '{0}'", fileDialog.FileName), false);
                            success = KeyStore.Instance.Export(fileDialog.FileName);
                        },
                        "Exporting Keystore...",
                        (object a, RunWorkerCompletedEventArgs b) =>
                        {
                            StopProgressBar();
                            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                            if (!MessageHandler.Instance.WorkerFailed(b, "Exporting Keystore failed.") && success)
                            {
                                NotifyUserActionCompleted("Exporting Keystore completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Exporting Keystore failed.");
                            }
                        }
                    );
                }
                catch (Exception ex)
                {
                    string actionDescription = "Exporting Keystore failed.";
                    MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                    NotifyUserActionCompleted(actionDescription);
                }
            }

            return;
        }

        /// <summary>
        /// Replaces the keystore with the chosen keystore file. The tree is emptied on the UI
        /// thread before the worker starts, which also removes the rows' keys and licenses from the
        /// dependent tables. After the worker ends, the cache is reread and every keystore item
        /// becomes a tree row again.
        /// </summary>
        private void buttonImportKeystore_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.InitialDirectory = torneTec.SessionManagerGUI.Utils.MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastKeyStoreImportPath);
            fileDialog.Filter = Properties.Resources.Lic_KeystoreFilesFilter;
            fileDialog.Multiselect = false;
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            bool? showDialogResult = fileDialog.ShowDialog();

            // save the path for next time
            Properties.Settings.Default.LastKeyStoreImportPath = torneTec.SessionManagerGUI.Utils.MruPathAccessor.StoreLastDirectory(showDialogResult, Properties.Settings.Default.LastKeyStoreImportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (showDialogResult == true)
            {
                try
                {
                    bool success = true;

                    // This runs before the worker starts. If starting the worker then throws, the
                    // tree stays empty until another import or add.
                    RemoveAllKeyDiskItems();

                    DoWorkAsyncronously(
                        (object a, DoWorkEventArgs b) =>
                        {
                            // Multiselect is off, so FileNames holds the one chosen file and this
                            // loop runs once. success is AND-ed, so any false result marks the
                            // import as failed.
                            foreach (string fileName in fileDialog.FileNames)
                            {
                                MessageHandler.Instance.WriteToLog(String.Format("Importing keystore to '{0}'", fileDialog.FileName), false);
                                success &= KeyStore.Instance.ImportReplaceKeyStore(fileDialog.FileName);
                            }
                        },
                        "Importing Keystore...",
                        (object a, RunWorkerCompletedEventArgs b) =>
                        {
                            // Runs on the UI thread even when the worker threw, so the tree is
                            // always rebuilt from whatever the keystore holds now. A false result
                            // from ReadKeystoreToCache marks the import as failed even if the
                            // replace itself returned true.
                            if (KeyStore.Instance.ReadKeystoreToCache())
                            {
                                foreach (var item in KeyStore.Instance.Items)
                                {
                                    KeyDiskViewModel.Add(item);
                                }
                            }
                            else
                            {
                                success = false;
                            }

                            // The default sort and columns are applied and all nodes collapsed
                            // before RefreshData, so the rebuilt rows appear in the default layout
                            // rather than the previous one.
                            ResetKeyDiskViewToDefault();
                            this.treeListViewKeyDisk.CollapseAllNodes();

                            this.treeListControlKeyDisk.RefreshData();

                            StopProgressBar();
                            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                            if (!MessageHandler.Instance.WorkerFailed(b, "Importing Keystore failed.") && success)
                            {
                                NotifyUserActionCompleted("Importing Keystore completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Importing Keystore failed.");
                            }
                        }
                    );
                }
                catch (Exception ex)
                {
                    string actionDescription = "Importing Keystore failed.";
                    MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                    NotifyUserActionCompleted(actionDescription);
                }
            }
            return;
        }

        #endregion

        /// <summary>
        /// Writes one packed key-disk file from the current tree after up to two confirmations.
        /// CollectInformationAboutMergedKeyDisk reports the installation names covered plus any
        /// runtime license files and installation key files it considers standalone. The -1 and
        /// null initial values are placeholders that the out parameters replace. Cancel at either
        /// message box ends the handler before the save dialog opens.
        /// </summary>
        private void buttonMerge_Click(object sender, RoutedEventArgs e)
        {
            int nonRelatedLicenseCounter = -1;
            List<string> installationNameList = null;
            List<string> standaloneKeyList = null;
            List<string> standaloneRTLicenseList = null;

            KeyDiskViewModel.CollectInformationAboutMergedKeyDisk(out nonRelatedLicenseCounter, out installationNameList,
                out standaloneRTLicenseList, out standaloneKeyList);

            // The standalone warning appears only when at least one list is non-empty. Example:
            // one standalone runtime file and no standalone keys give a text with the runtime
            // heading, that file name, and then the closing resource line. With zero of both, the
            // block is skipped and no warning appears. Both lists are sorted in place even if one
            // of them is empty.
            if((standaloneRTLicenseList.Count > 0) || (standaloneKeyList.Count > 0))
            {
                standaloneRTLicenseList.Sort();
                standaloneKeyList.Sort();
                StringBuilder standalones = new StringBuilder();

                if (standaloneRTLicenseList.Count > 0)
                {
                    standalones.AppendLine("");
                    standalones.AppendLine("The following runtime license files have been identified as standalone:");
                    standalones.AppendLine("");

                    foreach (string line in standaloneRTLicenseList)
                    {
                        standalones.AppendLine(line);
                    }

                    standalones.AppendLine("");
                }

                if (standaloneKeyList.Count > 0)
                {
                    standalones.AppendLine("");
                    standalones.AppendLine("The following installation key files have been identified as standalone:");
                    standalones.AppendLine("");

                    foreach (string line in standaloneKeyList)
                    {
                        standalones.AppendLine(line);
                    }

                    standalones.AppendLine("");
                }

                // The assembled text becomes argument {0} of the LicView_Merge_3 format string.
                // The exclamation icon and the OK/Cancel buttons mark this box as a warning the
                // user has to accept.
                standalones.AppendLine();
                standalones.AppendLine(Properties.Resources.LicView_Merge_4);

                // Request user feedback to this results and proceed according this.
                MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                    String.Format(Properties.Resources.LicView_Merge_3, standalones.ToString()),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, false);

                if (result != MessageBoxResult.OK)
                {
                    return;
                }
            }

            // Independent of the warning above, a non-empty installation list gets its own
            // OK/Cancel box, listing the names sorted with a blank line before and after.
            if (installationNameList.Count > 0)
            {
                installationNameList.Sort();

                StringBuilder licenseHosts = new StringBuilder();
                licenseHosts.AppendLine();

                foreach (string line in installationNameList)
                {
                    licenseHosts.AppendLine(line);
                }

                licenseHosts.AppendLine();
                licenseHosts.AppendLine(Properties.Resources.LicView_Merge_2);

                // Request user feedback to this results.
                MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                    String.Format(Properties.Resources.LicView_Merge_1, licenseHosts.ToString()),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OKCancel, MessageBoxImage.Information, false);

                if (result != MessageBoxResult.OK)
                {
                    return;
                }
            }

            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_PackedKeyDiskFilesFilter;
            fileDialog.InitialDirectory = torneTec.SessionManagerGUI.Utils.MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastMergePath);
            fileDialog.CheckPathExists = true;

            bool? showDialogResult = fileDialog.ShowDialog();

            // save last used directory
            Properties.Settings.Default.LastMergePath = torneTec.SessionManagerGUI.Utils.MruPathAccessor.StoreLastDirectory(showDialogResult, Properties.Settings.Default.LastMergePath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (showDialogResult == true)
            {
                try
                {
                    bool success = true;

                    // The result of MergeKeyDisk together with WorkerFailed decides the final
                    // message, the same pattern as export. The tree is not refreshed afterwards
                    // because merging only reads it.
                    DoWorkAsyncronously(
                        (object a, DoWorkEventArgs b) =>
                        {
                            MessageHandler.Instance.WriteToLog(String.Format("Merging license files to '{0}'", fileDialog.FileName), false);
                            success = KeyDiskViewModel.MergeKeyDisk(fileDialog.FileName);
                        },
                        "Merging license files...",
                        (object a, RunWorkerCompletedEventArgs b) =>
                        {
                            StopProgressBar();
                            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                            if (!MessageHandler.Instance.WorkerFailed(b, "Merging license files failed.") && success)
                            {
                                NotifyUserActionCompleted("Merging license files completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Merging license files failed.");
                            }
                        }
                    );
                }
                catch (Exception ex)
                {
                    string actionDescription = "Merging license files failed.";
                    MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                    NotifyUserActionCompleted(actionDescription);
                }
            }

            return;
        }

        private void menuItemExpandAll_Click(Object sender, RoutedEventArgs e)
        {
            treeListViewKeyDisk.ExpandAllNodes();
        }

        private void menuItemCollapseAll_Click(Object sender, RoutedEventArgs e)
        {
            treeListViewKeyDisk.CollapseAllNodes();
        }

        /// <summary>
        /// For each root row, the selection under that root is inverted and the root's new state is
        /// pushed to the dependent tables. Key files and runtime files update their tables
        /// directly, and archives cascade to their children. A root whose IsSelected is null after
        /// inversion is not pushed. Only the last root found is then used to recompute
        /// SelectAllKeyDisk.
        /// </summary>
        private void menuItemInvertSelection_Click(Object sender, RoutedEventArgs e)
        {
            KeyDiskViewModel root = null;
            foreach(KeyDiskViewModel kdvm in KeyDiskTable)
            {
                if (kdvm.IsRoot == true)
                {
                    KeyDiskViewModel.InvertSelected(kdvm);
                    if (kdvm.IsSelected != null)
                    {
                        bool val = (bool)kdvm.IsSelected;
                        HandleAccordingFileType(kdvm, val);
                    }

                    root = kdvm;
                }
            }
            if (root != null)
            {
                // Negating a bool? keeps null as null. For a root with null state, both the old
                // value and the new value passed here are null. For true, the old value is false
                // and the new value is true.
                this.SelectAllKeyDisk = KeyDiskViewModel.UpdateSelectAllKeyDisks(root, (!root.IsSelected), root.IsSelected);
            }
        }

        /// <summary>
        /// Removes the focused row together with the rows CollectTreeNodes returns for it. A
        /// non-root row is removed only after the user presses OK on a confirmation box. A root row
        /// is removed without a prompt. RefreshData runs even when no node is focused or the user
        /// cancels.
        /// </summary>
        private void menuItemMergeRemoveCurrent_Click(Object sender, RoutedEventArgs e)
        {
            TreeListNode node = this.treeListViewKeyDisk.FocusedNode;
            if(node != null)
            {
                KeyDiskViewModel selectedItem = node.Content as KeyDiskViewModel;
                if (selectedItem.Parent != null)
                {
                    MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                        "Deleting the selected item implies deletion of the container file and therefore all of its content. Do you want to continue?", 
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OKCancel, MessageBoxImage.Question, false);

                    if (result == MessageBoxResult.OK)
                    {
                        UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(selectedItem));
                    }
                }
                else
                {
                    UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(selectedItem));
                }
            }

            treeListControlKeyDisk.RefreshData();
        }

        /// <summary>
        /// For each row, a checked row is first handled as if the user had unchecked it (isChecked
        /// false, old true, new false). This removes its keys or licenses from the installation-key
        /// and runtime-license tables and updates SelectAllKeyDisk. After that,
        /// KeyDiskViewModel.Clear drops the row. Doing this before clearing keeps the dependent
        /// tables from holding entries of deleted rows.
        /// </summary>
        private void UpdateSelectionStateForSelected(List<KeyDiskViewModel> items)
        {
            foreach(KeyDiskViewModel item in items)
            {
                if((item.IsSelected == true))
                {
                    UpdateSelectionState(item, false, true, false);
                }

                KeyDiskViewModel.Clear(item);
            }
        }

        private void menuItemMergeRemoveAll_Click(Object sender, RoutedEventArgs e)
        {
            RemoveAllKeyDiskItems();
            treeListControlKeyDisk.RefreshData();
        }

        /// <summary>
        /// Iterates a snapshot of the table, because Clear removes rows while the loop runs and
        /// enumerating the live collection would then fail. Only roots are processed, and their
        /// descendants are reached through CollectTreeNodes.
        /// </summary>
        private void RemoveAllKeyDiskItems()
        {
            List<KeyDiskViewModel> toBeDeleted = new List<KeyDiskViewModel>(KeyDiskViewModel.Table);

            foreach(KeyDiskViewModel item in toBeDeleted)
            {
                if (item.IsRoot == true)
                {
                    UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(item));
                }
            }
        }

        /// <summary>
        /// ComputeAvailableDongles does the slow part on the worker. RefreshAvailableDongles then
        /// runs on the UI thread in the completion handler before the overlay is removed. That
        /// second call also runs when the first one threw.
        /// </summary>
        private void buttonRefreshConnectedDongles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing in the worker changes this flag, so the refresh reports completed unless
                // the worker or starting it throws.
                bool success = true;

                DoWorkAsyncronously(
                    (object a, DoWorkEventArgs b) =>
                    {
                        MessageHandler.Instance.WriteToLog("Start refreshing available licenses", false);
                        RuntimeLicenseViewModel.ComputeAvailableDongles();
                    },
                    "Refreshing available licenses...",
                    (object a, RunWorkerCompletedEventArgs b) =>
                    {
                        RuntimeLicenseViewModel.RefreshAvailableDongles();
                        StopProgressBar();
                        ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                        if (!MessageHandler.Instance.WorkerFailed(b, "Refreshing available licenses failed.") && success)
                        {
                            NotifyUserActionCompleted("Refreshing available licenses completed.");
                        }
                        else
                        {
                            NotifyUserActionCompleted("Refreshing available licenses failed.");
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                string actionDescription = "Refreshing available licenses failed.";
                MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                NotifyUserActionCompleted(actionDescription);
            }
        }

        /// <summary>
        /// Triggered after a cell value change was applied to the grid.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void treeListViewKeyDisk_CellValueChanged(object sender, DevExpress.Xpf.Grid.TreeList.TreeListCellValueChangedEventArgs e)
        {
            // Runs after an edit has been committed. Only a change in the Annotation column is
            // acted on, and it is written to disk for the focused row at once. IsSelected changes
            // are handled earlier, in the CellValueChanging handler. The early returns cover a
            // sender of another type, no focused column, or a focused row that is not a
            // KeyDiskViewModel.
            TreeListView view = sender as TreeListView;
            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            RowData focusedRowData = view.FocusedRowData;
            KeyDiskViewModel kdvm = focusedRowData.Row as KeyDiskViewModel;
            if (kdvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "Annotation")
            {
                kdvm.SaveChangesToDisk();
            }
        }

        #region Network license stuff

        /// <summary>
        /// Setting e.Cancel keeps the cell editor from opening. Server name and port are locked on
        /// read-only rows, and the IsSelected checkbox is locked on rows that are not network
        /// licenses, so plain license files cannot be ticked. All other columns open normally.
        /// </summary>
        private void tableViewNetworkLicenseView_ShowingEditor(Object sender, DevExpress.Xpf.Grid.ShowingEditorEventArgs e)
        {
            TableView view = sender as TableView;
            if (view == null)
            {
                return;
            }

            GridColumn focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            RowData focusedRowData = view.FocusedRowData;
            NetLicenseViewModel focusedNlvm = focusedRowData.Row as NetLicenseViewModel;
            if (focusedNlvm == null)
            {
                return;
            }

            if ((focusedColumn.FieldName == "LicenseServerName") || (focusedColumn.FieldName == "LicenseServerPort"))
            {
                if (focusedNlvm.IsReadOnly)
                {
                    e.Cancel = true;
                }
            }
            else if (focusedColumn.FieldName == "IsSelected")
            {
                // do not allow to select a license file 

                if (!focusedNlvm.IsNetworkLicense)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Writes server name or port edits to disk as soon as they are committed, but only for
        /// rows that are not read-only. ShowingEditor already keeps those editors closed on
        /// read-only rows, so this check is a second guard.
        /// </summary>
        private void tableViewNetworkLicenseView_CellValueChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            TableView view = sender as TableView;
            if (view == null)
            {
                return;
            }

            GridColumn focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            RowData focusedRowData = view.FocusedRowData;
            NetLicenseViewModel focusedNlvm = focusedRowData.Row as NetLicenseViewModel;
            if (focusedNlvm == null)
            {
                return;
            }

            if ((focusedColumn.FieldName == "LicenseServerName") || (focusedColumn.FieldName == "LicenseServerPort"))
            {
                if (!focusedNlvm.IsReadOnly)
                {
                    NetLicenseViewModel.SaveChangesToDisk(focusedNlvm);
                }
            }
        }

        #region SelectAllCheckbox functionality
        /// <summary>
        /// Checking the header box pushes its value to every network license row and shows the
        /// server editor panel. That panel's Apply button then writes one server and port to all
        /// selected rows.
        /// </summary>
        private void checkBoxNetLicSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null)
            {
                return;
            }

            NetLicenseViewModel.UpdateNetLicViewModel(checkBox.IsChecked);

            this.gridServerEditor.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Unchecking pushes the new value to every row the same way and hides the server editor
        /// panel, since no row is then meant to be edited in bulk.
        /// </summary>
        private void checkBoxNetLicSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null)
            {
                return;
            }

            NetLicenseViewModel.UpdateNetLicViewModel(checkBox.IsChecked);

            this.gridServerEditor.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Runs while the IsSelected value changes, before it is committed. UpdateSelectAllNetLic
        /// takes the row with its old and new values and returns the new header state. The panel is
        /// hidden only when that state is false, so a null state shows it just as true does.
        /// </summary>
        private void tableViewNetworkLicenseView_CellValueChanging(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            TableView view = sender as TableView;
            if (view == null)
            {
                return;
            }

            GridColumn focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            RowData focusedRowData = view.FocusedRowData;
            NetLicenseViewModel focusedNlvm = focusedRowData.Row as NetLicenseViewModel;
            if (focusedNlvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "IsSelected")
            {
                this.SelectAllNetLic = NetLicenseViewModel.UpdateSelectAllNetLic(focusedNlvm, e.OldValue as bool?, e.Value as bool?);
                if (this.SelectAllNetLic == false)
                {
                    this.gridServerEditor.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.gridServerEditor.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        #endregion // SelectAllCheckbox functionality
        #endregion

        #region properties

        /// <summary>
        /// State of the runtime license header checkbox, where null is a valid third value. The
        /// setter raises PropertyChanged only on a real change, so handlers can assign the
        /// recomputed value every time without causing extra binding updates.
        /// </summary>
        private bool? selectAllRuntimeLic = false;
        public bool? SelectAllRuntimeLic
        {
            get
            {
                return selectAllRuntimeLic;
            }

            set
            {
                if (selectAllRuntimeLic != value)
                {
                    selectAllRuntimeLic = value;
                    OnPropertyChanged("SelectAllRuntimeLic");
                }
            }
        }

        /// <summary>
        /// State of the network license header checkbox. It is assigned from the per-row change
        /// handler and read there to decide whether the server editor panel is shown.
        /// </summary>
        private bool? selectAllNetLic = false;
        public bool? SelectAllNetLic
        {
            get
            {
                return selectAllNetLic;
            }

            set
            {
                if (selectAllNetLic != value)
                {
                    selectAllNetLic = value;
                    OnPropertyChanged("SelectAllNetLic");
                }
            }
        }


        /// <summary>
        /// State of the key-disk header checkbox. Because ShowAnnotationMultiEdit is computed from
        /// this value and has no setter, the change is also announced for it here. Otherwise its
        /// binding would never update.
        /// </summary>
        private bool? selectAllKeyDisk = false;
        public bool? SelectAllKeyDisk
        {
            get
            {
                return selectAllKeyDisk;
            }

            set
            {
                if (selectAllKeyDisk != value)
                {
                    selectAllKeyDisk = value;
                    OnPropertyChanged("SelectAllKeyDisk"); // SelectAllKeyDisk
                    OnPropertyChanged("ShowAnnotationMultiEdit");
                }
            }
        }

        /// <summary>
        /// Only false collapses the annotation multi-edit panel. True and null both show it, so a
        /// partial selection can also be annotated in bulk.
        /// </summary>
        public System.Windows.Visibility ShowAnnotationMultiEdit
        {
            get
            {
                if (this.SelectAllKeyDisk == false)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                else
                {
                    return System.Windows.Visibility.Visible;
                }
            }
        }

        #endregion

        #region multiedit buttons

        /// <summary>
        /// Passes both text boxes as entered. Nothing is parsed or checked here, so the port
        /// reaches SetLicServerAndPortForSelected as a string.
        /// </summary>
        private void buttonApplyToSelected_Click(object sender, RoutedEventArgs e)
        {
            NetLicenseViewModel.SetLicServerAndPortForSelected(this.textBoxLicenseServerName.Text, this.textBoxLicenseServerPort.Text);
        }

        #endregion

        #region MAC address stuff

        /// <summary>
        /// Fills a mail message with a fixed recipient and subject and the generated body, then
        /// opens it in a dialog so the user can complete and send it. The MAC comes from the
        /// focused grid row, or is empty when no row is focused.
        /// </summary>
        private void buttonSendMacAddressByMail_Click(object sender, RoutedEventArgs e)
        {
            string mac = this.GetMacAddressIfSelected();

            var mail = new torneTec.SessionManagerGUI.BakerMapiMail.MapiMailMessage();

            mail.Recipients.Add("fnl@vendor.example");

            mail.Subject = "MAC address for Floating Network License";

            mail.Body = this.PrepareMailBody(mac);

            mail.ShowDialog();
        }

        /// <summary>
        /// Puts the same body text the mail would contain on the clipboard, including placeholders
        /// the user still has to replace.
        /// </summary>
        private void buttonSendMacAddressToClipboard_Click(object sender, RoutedEventArgs e)
        {
            string mac = this.GetMacAddressIfSelected();
            Clipboard.SetText(this.PrepareMailBody(mac));
        }

        /// <summary>
        /// Writes the same body text to a chosen text file. The MRU folder is saved before the
        /// result check, as in the other dialogs. A write failure is only logged, so the user sees
        /// no message box for it.
        /// </summary>
        private void buttonSendMacAddressToFile_Click(object sender, RoutedEventArgs e)
        {
            string mac = this.GetMacAddressIfSelected();

            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.InitialDirectory = torneTec.SessionManagerGUI.Utils.MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastMACAddressPath);
            fileDialog.Filter = Properties.Resources.Lic_TextFilesFilter;
            fileDialog.CheckPathExists = true;

            bool? showDialogResult = fileDialog.ShowDialog();

            // save the path for next time
            Properties.Settings.Default.LastMACAddressPath = torneTec.SessionManagerGUI.Utils.MruPathAccessor.StoreLastDirectory(showDialogResult, Properties.Settings.Default.LastMACAddressPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (showDialogResult == true)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(fileDialog.FileName))
                    {
                        sw.Write(this.PrepareMailBody(mac));
                        sw.Close();
                    }
                }
                catch (Exception ex)
                {
                    string actionDescription = "Saving MAC Address to disk failed.";
                    MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                }
            }
        }

        /// <summary>
        /// Returns String.Empty when no row is focused or the focused row is not a
        /// MacAddressViewModel. LayoutRoot_Loaded clears the focus, so the placeholder text is used
        /// until the user picks a row.
        /// </summary>
        private string GetMacAddressIfSelected()
        {
            MacAddressViewModel selectedMac = this.gridControlMACAdresses.View.FocusedRow as MacAddressViewModel;
            string result = String.Empty;
            if (selectedMac != null)
            {
                result = selectedMac.PhysicalAddress;
            }
            return result;
        }

        /// <summary>
        /// Builds the request text: greeting, MAC line, one checkbox line per distinct license ID
        /// of each installation set, then closing lines with placeholders. Null input becomes
        /// empty, and empty or whitespace input is then replaced by a prompt for the user to type
        /// the MAC in.
        /// </summary>
        private string PrepareMailBody(string macAddress)
        {
            if (String.IsNullOrEmpty(macAddress))
            {
                macAddress = String.Empty;
            }

            StringBuilder mailBody = new StringBuilder();

            mailBody.AppendLine("Dear Sir or Madam,");

            mailBody.AppendLine("Please find enclosed the required information about our torneTec License Server.");
            mailBody.AppendLine("");

            if (String.IsNullOrWhiteSpace(macAddress))
            {
                macAddress = "<enter your MAC address here>";
            }

            mailBody.AppendLine("");
            mailBody.AppendLine("");
            mailBody.AppendLine(String.Format("MAC address     : {0}", macAddress));

            try
            {
                mailBody.AppendLine("torneTec license ID  numbers: ");

                // Maps each installation set display name to the IDs already printed for it, so
                // each name and ID pair appears once. Example: rows (A,100), (A,100) and (B,100)
                // give two lines, A/100 and B/100, because the same ID under another name counts
                // as new.
                Dictionary<string, List<string>> licIDs = new Dictionary<string, List<string>>();

                foreach (RuntimeLicenseViewModel item in RuntimeLicenseViewModel.Table)
                {
                    // Only licenses that are both network licenses and active are listed. Any
                    // other row is skipped without a line.
                    if (item.License.IsNetworkLicense && item.License.IsActive)
                    {
                        string name = item.InstSetDisplayName;
                        string id = item.License.DongleNumber;
                        if (licIDs.ContainsKey(name) == false)
                        {
                            licIDs.Add(name, new List<string>());
                            licIDs[name].Add(id);
                            // The format {0,10} right-aligns the ID in a ten-character field, so
                            // the installation set names line up in a column when IDs have
                            // different lengths.
                            mailBody.AppendLine(String.Format(" [ ] License ID: {0,10}    Installation Set Name: {1}", id, name));
                        }
                        else
                        {
                            if (licIDs[name].Contains(id) == false)
                            {
                                licIDs[name].Add(id);
                                mailBody.AppendLine(String.Format(" [ ] License ID: {0,10}    Installation Set Name: {1}", id, name));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If reading any row throws, the lines already written stay in the body, and a
                // placeholder ID line is appended after them.
                MessageHandler.Instance.WriteExceptionToLog("Failed to collect torneTec System ID's.", ex, true);
                mailBody.AppendLine("torneTec license ID: <enter your license ID here>");
            }

            mailBody.AppendLine("");
            mailBody.AppendLine("");
            mailBody.AppendLine("Please send me the new license files to the following e-mail address: <enter your e-mail address here>");
            mailBody.AppendLine("");
            mailBody.AppendLine("Kind regards,");
            mailBody.AppendLine("");
            mailBody.AppendLine("    <enter your name here>");

            return mailBody.ToString();
        }

        #endregion

        #region SelectAllCheckbox functionality
        /// <summary>
        /// Both runtime header handlers pass the box's IsChecked, which may be null, straight to
        /// every runtime license row.
        /// </summary>
        private void checkBoxRuntimeLicSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null)
            {
                return;
            }

            RuntimeLicenseViewModel.SetIsSelectedForAll(checkBox.IsChecked);
        }

        private void checkBoxRuntimeLicSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null)
            {
                return;
            }

            RuntimeLicenseViewModel.SetIsSelectedForAll(checkBox.IsChecked);
        }
        #endregion

        #region SelectAllCheckBoxFunctionality
        /// <summary>
        /// Both key-disk header handlers pass the box's value to
        /// KeyDiskViewModel.UpdateKeyDiskViewModel only. The per-row HandleAccordingFileType path
        /// is not called here.
        /// </summary>
        private void checkBoxKeyDiskSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null)
            {
                return;
            }

            KeyDiskViewModel.UpdateKeyDiskViewModel(checkBox.IsChecked);
        }

        private void checkBoxKeyDiskSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null)
            {
                return;
            }

            KeyDiskViewModel.UpdateKeyDiskViewModel(checkBox.IsChecked);
        }
        #endregion

        /// <summary>
        /// Triggered after the value of the "IsSelected" column was changed. Only triggered when cell value
        /// has also changed, i.e. never triggered if value is set to same value.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void treeListViewKeyDisk_CellValueChanging(object sender, DevExpress.Xpf.Grid.TreeList.TreeListCellValueChangedEventArgs e)
        {
            // For the IsSelected column, the new value serves both as the checked state that
            // drives the tables and as the new value for the header count. A key-disk row edit
            // therefore takes the same path as the deselect step used during removal.
            TreeListView view = sender as TreeListView;
            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            RowData focusedRowData = view.FocusedRowData;
            KeyDiskViewModel kdvm = focusedRowData.Row as KeyDiskViewModel;
            if (kdvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "IsSelected")
            {
                bool? newValue = e.Value as bool?;
                bool? oldValue = e.OldValue as bool?;

                UpdateSelectionState(kdvm, newValue, oldValue, newValue);
            }
        }

        /// <summary>
        /// Applies a row's check to the dependent tables and then recomputes SelectAllKeyDisk.
        /// isChecked decides what is added or removed, while oldValue and newValue only feed the
        /// header state. A null isChecked skips the tables. A child row acts through its parent.
        /// Example: ticking a key file inside a zip archive calls HandleAccordingFileType on the
        /// archive, which sets every child of that archive to true.
        /// </summary>
        private void UpdateSelectionState(KeyDiskViewModel kdvm, bool? isChecked, bool? oldValue, bool? newValue)
        {
            if (isChecked != null)
            {
                bool val = (bool)isChecked;
                if (kdvm.IsRoot)
                {
                    HandleAccordingFileType(kdvm, val);
                }
                else
                {
                    HandleAccordingFileType(kdvm.Parent, val);
                }
            }

            this.SelectAllKeyDisk = KeyDiskViewModel.UpdateSelectAllKeyDisks(kdvm, oldValue, newValue);
        }

        /// <summary>
        /// Chooses the update by file kind. Key files update the installation-key table, runtime
        /// files update the runtime-license table, and zip or piz archives cascade to their
        /// children. Any other kind changes nothing.
        /// </summary>
        private void HandleAccordingFileType(KeyDiskViewModel kdvm, bool isSelected)
        {
            switch (kdvm.Item.Kind)
            {
                case FileKind.KeyFile:
                    HandleKeysForKeyfile(kdvm, isSelected);
                    break;
                case FileKind.RuntimeFile:
                    HandleLicensesForRuntimeFile(isSelected, kdvm);
                    break;
                case FileKind.ZipFile:
                case FileKind.PizFile:
                    UpdateChildren(kdvm, isSelected);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Selecting adds the row's keys and also sets IsSelected to true. Deselecting removes the
        /// keys but leaves IsSelected as the grid or the caller set it.
        /// </summary>
        private static void HandleKeysForKeyfile(KeyDiskViewModel kdvm, bool isSelected)
        {
            if (isSelected == true)
            {
                InstallationKeyInfo.Add(kdvm);
                kdvm.IsSelected = true;
            }
            else
            {
                InstallationKeyInfo.Remove(kdvm);
            }
        }

        /// <summary>
        /// Sets the archive row and each direct child to the same state, then updates the tables
        /// for children that are key files or runtime files. Only one level is walked: a child that
        /// is itself an archive gets IsSelected, but its own children are not visited.
        /// </summary>
        private static void UpdateChildren(KeyDiskViewModel kdvm, bool isSelected)
        {
            if (kdvm != null)
            {
                kdvm.IsSelected = isSelected;
                foreach (KeyDiskViewModel child in kdvm.Children)
                {
                    child.IsSelected = isSelected;
                    if (child.Item.Kind == FileKind.KeyFile)
                    {
                        HandleKeysForKeyfile(child, isSelected);
                    }
                    else if (child.Item.Kind == FileKind.RuntimeFile)
                    {
                        HandleLicensesForRuntimeFile(isSelected, child);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors HandleKeysForKeyfile for runtime license files: selecting adds the row's
        /// licenses and marks the row selected, and deselecting removes them and leaves the flag
        /// alone.
        /// </summary>
        private static void HandleLicensesForRuntimeFile(bool isSelected, KeyDiskViewModel kdvm)
        {
            if (isSelected == true)
            {
                RuntimeLicenseInfo.Add(kdvm);
                kdvm.IsSelected = true;
            }
            else
            {
                RuntimeLicenseInfo.Remove(kdvm);
            }
        }

        /// <summary>
        /// Sets the text box's annotation on every key-disk row that SetAnnotationForSelected
        /// treats as selected. The text is passed untrimmed.
        /// </summary>
        private void buttonApplyToSelectedKeyDisk_Click(object sender, RoutedEventArgs e)
        {
            KeyDiskViewModel.SetAnnotationForSelected(this.textBoxAnnotation.Text);
        }

        private void buttonResetViewToDefault_Click(object sender, RoutedEventArgs e)
        {
            ResetRuntimeLicenseViewToDefault();
        }

        /// <summary>
        /// Restores the runtime grid's default layout. Filters, grouping and sorting are cleared,
        /// and the grid is grouped ascending by the installation set name column. The option boxes
        /// are unchecked, the column order and widths are fixed, and four columns are hidden.
        /// ClearSorting runs before SortIndex 0 is set, so the name column is the only sort key.
        /// </summary>
        private void ResetRuntimeLicenseViewToDefault()
        {
            foreach (GridColumn column in this.gridControlRuntimeLicenses.Columns)
            {
                this.gridControlRuntimeLicenses.ClearColumnFilter(column);
            }

            this.gridControlRuntimeLicenses.ClearGrouping();

            this.gridControlRuntimeLicenses.ClearSorting();
            this.gridColumnRtIsName.SortIndex = 0;

            this.gridControlRuntimeLicenses.GroupBy(this.gridColumnRtIsName, ColumnSortOrder.Ascending);

            this.checkBoxShowGroupPanel.IsChecked = false;
            this.checkBoxShowColumnSelector.IsChecked = false;
            this.checkBoxShowAutofilter.IsChecked = false;

            // Visible columns take indexes 0 through 10 in the order listed. The version column
            // also gets smart best-fit on its header, in addition to the fixed width set below.
            gridColumnRtIsSelected.VisibleIndex = 0;
            gridColumnRtName.VisibleIndex = 1;
            gridColumnRtVersion.VisibleIndex = 2;
            gridColumnRtVersion.AllowBestFit = DevExpress.Utils.DefaultBoolean.True;
            gridColumnRtVersion.BestFitArea = BestFitArea.Header;
            gridColumnRtVersion.BestFitMode = BestFitMode.Smart;
            gridColumnRtIdentificationNumber.VisibleIndex = 3;
            gridColumnRtDongleAvailable.VisibleIndex = 4;
            gridColumnRtIsActive.VisibleIndex = 5;
            gridColumnRtIsExpired.VisibleIndex = 6;
            gridColumnRtExpirationDate.VisibleIndex = 7;
            gridColumnRtKind.VisibleIndex = 8;
            gridColumnRtType.VisibleIndex = 9;
            gridColumnRtNote.VisibleIndex = 10;

            this.gridColumnRtProduct.Visible = false;
            this.gridColumnRtInfo.Visible = false;
            this.gridColumnRtIsCategory.Visible = false;
            this.gridColumnRtIsPath.Visible = false;

            this.gridColumnRtDongleAvailable.Width = 70;
            this.gridColumnRtVersion.Width = 70;
            this.gridColumnRtIsSelected.Width = 60;
            this.gridColumnRtIsExpired.Width = 70;
            this.gridColumnRtIsActive.Width = 70;
            this.gridColumnRtKind.Width = 60;
            this.gridColumnRtType.Width = 60;
            this.gridColumnRtIdentificationNumber.Width = 75;

            // IsActive cannot be edited in the grid. Activation changes only through the buttons
            // that include selected licenses in, or remove them from, the license check.
            gridColumnRtIsActive.ReadOnly = true;
        }

        private void menuItemRtlExpandAll_Click(Object sender, RoutedEventArgs e)
        {
            this.gridControlRuntimeLicenses.ExpandAllGroups();
        }

        private void menuItemRtlCollapseAll_Click(Object sender, RoutedEventArgs e)
        {
            this.gridControlRuntimeLicenses.CollapseAllGroups();
        }

        /// <summary>
        /// Puts every grid into its default layout, writes the runtime license data to disk through
        /// DumpToDisk, and then enables or disables editing parts according to
        /// PreconditionValidator. WPF raises Loaded again each time the control re-enters the
        /// visual tree, so these resets repeat then too.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ResetRuntimeLicenseViewToDefault();
            ResetKeyDiskViewToDefault();
            ResetMergedKeyDiskRuntimeLicenses();
            ResetMergedKeyDiskInstallationKeys();
            ResetFnlServerConfiguration();

            RuntimeLicenseViewModel.DumpToDisk();

            // Disable UI, if necessary.
            this.tableViewNetworkLicenseView.IsEnabled = torneTec.SessionManagerGUI.Validator.PreconditionValidator.Instance.CanModifyNetworkLicenseConfigFiles;

            // One flag governs the reset button, the runtime grid, the three option boxes, the
            // context menu and the action list. When editing is not allowed, the context menu is
            // also collapsed, not just disabled.
            bool canModifyLicenses = torneTec.SessionManagerGUI.Validator.PreconditionValidator.Instance.CanModifyRuntimeLicenseFiles;
            this.buttonResetViewToDefault.IsEnabled = canModifyLicenses;
            this.tableViewRtLicenses.IsEnabled = canModifyLicenses;
            this.checkBoxShowAutofilter.IsEnabled = canModifyLicenses;
            this.checkBoxShowColumnSelector.IsEnabled = canModifyLicenses;
            this.checkBoxShowGroupPanel.IsEnabled = canModifyLicenses;
            this.contextMenuRtLicenses.IsEnabled = canModifyLicenses;
            this.contextMenuRtLicenses.Visibility = canModifyLicenses ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            this.listBoxRuntimeLicenseActions.IsEnabled = canModifyLicenses;

            // Disable the Borrowing tab if User is not an Network User.
            // Network users are Users which are installed to work with a floating license server and can therefore make use of 
            // Borrowing a license.
            if(!ApplicationState.Instance.IsConfiguredForLicenseBorrowing())
            {
                // Only hidden here, never shown again. The tab keeps whatever visibility the XAML
                // gives it when borrowing is configured.
                tabItemLicenseBorrowing.Visibility = Visibility.Collapsed;
            }

            return;
        }

        /// <summary>
        /// Default network license column order: name, selection, server name, server port. The
        /// installation root column gets index 4 but is hidden.
        /// </summary>
        private void ResetFnlServerConfiguration()
        {
            // Default views
            this.gridColumnFnlName.VisibleIndex = 0;
            this.gridColumnFnlSelected.VisibleIndex = 1;
            this.gridColumnFnlServerName.VisibleIndex = 2;
            this.gridColumnFnlServerPort.VisibleIndex = 3;
            this.gridColumnFnlInstallationRoot.VisibleIndex = 4;

            this.gridColumnFnlInstallationRoot.Visible = false;
        }

        /// <summary>
        /// Default installation key column order, with build number, version and file name columns
        /// hidden. Only key name, version and product remain visible.
        /// </summary>
        private void ResetMergedKeyDiskInstallationKeys()
        {
            // Default views
            this.gridColumnInstKeyKeyName.VisibleIndex = 0;
            this.gridColumnInstKeyVersion.VisibleIndex = 1;
            this.gridColumnInstKeyProduct.VisibleIndex = 2;
            this.gridColumnInstKeyCDBuildNo.VisibleIndex = 3;
            this.gridColumnInstKeyCDVersion.VisibleIndex = 4;
            this.gridColumnInstKeyFileName.VisibleIndex = 5;

            this.gridColumnInstKeyCDBuildNo.Visible = false;
            this.gridColumnInstKeyCDVersion.Visible = false;
            this.gridColumnInstKeyFileName.Visible = false;
        }

        /// <summary>
        /// Name gets index 0 and version index 1 despite the order of the assignments, followed by
        /// dongle, product, expiration date, type, file name and remarks. The select, product, file
        /// name and remarks columns are hidden.
        /// </summary>
        private void ResetMergedKeyDiskRuntimeLicenses()
        {
            // Default views
            this.gridColumnRtLicVersion.VisibleIndex = 1;
            this.gridColumnRtLicName.VisibleIndex = 0;
            this.gridColumnRtLicDongle.VisibleIndex = 3;
            this.gridColumnRtLicProduct.VisibleIndex = 4;
            this.gridColumnRtLicExpDate.VisibleIndex = 5;
            this.gridColumnRtLicType.VisibleIndex = 6;
            this.gridColumnRtLicFilename.VisibleIndex = 7;
            this.gridColumnRtLicRemarks.VisibleIndex = 8;

            this.gridColumnRtLicSelect.Visible = false;
            this.gridColumnRtLicProduct.Visible = false;
            this.gridColumnRtLicFilename.Visible = false;
            this.gridColumnRtLicRemarks.Visible = false;
        }

        /// <summary>
        /// Sorts by Releases and then by release name ascending, pins the selection column on the
        /// left, and hides the file name, date and kind columns. The import handler also calls this
        /// to reset the rebuilt tree.
        /// </summary>
        private void ResetKeyDiskViewToDefault()
        {
            // Default views
            this.treeListControlKeyDisk.SortBy("Releases");

            this.treeListColumnReleaseName.SortIndex = 0;
            this.treeListColumnReleaseName.SortOrder = ColumnSortOrder.Ascending;

            this.treeListColumnSelected.VisibleIndex = 0;
            this.treeListColumnReleaseName.VisibleIndex = 1;
            this.treeListColumnDongles.VisibleIndex = 2;
            this.treeListColumnAnnotation.VisibleIndex = 3;
            this.treeListColumnPath.VisibleIndex = 4;

            this.treeListColumnSelected.Fixed = FixedStyle.Left;

            this.treeListColumnFileName.Visible = false;
            this.treeListColumnDate.Visible = false;
            this.treeListColumnKind.Visible = false;

            this.treeListColumnReleaseName.Width = 200;
            this.treeListColumnSelected.Width = 50;
        }

        /// <summary>
        /// When focus moves to a key file row, the detail tabs switch to installation keys. A
        /// runtime file row switches them to runtime licenses. Archive rows and other kinds leave
        /// the current tab selected.
        /// </summary>
        private void treeListViewKeyDisk_FocusedRowChanged(object sender, DevExpress.Xpf.Grid.FocusedRowChangedEventArgs e)
        {
            TreeListView view = sender as TreeListView;
            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            RowData focusedRowData = view.FocusedRowData;
            KeyDiskViewModel kdvm = focusedRowData.Row as KeyDiskViewModel;
            if (kdvm == null)
            {
                return;
            }
            
            if (kdvm.Item.Kind == FileKind.KeyFile)
            {
                this.tabControlKeydiskItems.SelectedItem = this.tabItemInstallationKeys;
            }
            else if (kdvm.Item.Kind == FileKind.RuntimeFile)
            {
                this.tabControlKeydiskItems.SelectedItem = this.tabItemRuntimeLicenses;
            }
        }

        /// <summary>
        /// Clears MAC grid focus so no address is preselected for the mail text. Then
        /// AddDisplayInfo runs for every row in the shared key-disk table, which is static and can
        /// already hold rows when the control loads.
        /// </summary>
        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            this.gridControlMACAdresses.View.FocusedRow = null;

            foreach(KeyDiskViewModel item in KeyDiskTable)
            {
                KeyDiskViewModel.AddDisplayInfo(item);
            }
        }

        /// <summary>
        /// Selects every runtime license of the focused row's installation set, then recomputes the
        /// header state from all rows, because a bulk change does not pass through the per-row
        /// change handler.
        /// </summary>
        private void menuItemSelectLicensesOfInstallation_Click(Object sender, RoutedEventArgs e)
        {
            SelectLicensesOfInstallation(true);
            this.SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();

            return;
        }

        /// <param name="newValue">Desired value of selected parameter.</param>
        private void SelectLicensesOfInstallation(bool newValue)
        {
            // Returns quietly when the focused row is not a RuntimeLicenseViewModel. Otherwise
            // every row with the same InstSetDisplayName gets newValue.
            RuntimeLicenseViewModel rtvm = this.gridControlRuntimeLicenses.View.FocusedRow as RuntimeLicenseViewModel;
            if (rtvm == null)
            {
                return;
            }

            string installationName = rtvm.InstSetDisplayName;

            RuntimeLicenseViewModel.SelectLicensesOfInstallation(newValue, installationName);

            return;
        }

        private void menuItemDeSelectLicensesOfInstallation_Click(Object sender, RoutedEventArgs e)
        {
            SelectLicensesOfInstallation(false);
            this.SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();

            return;
        }

        /// <summary>
        /// Deselects rows that pass the current filter, including rows inside collapsed groups, and
        /// then recomputes the header state.
        /// </summary>
        private void menuItemDeSelectFilteredLicenses_Click(Object sender, RoutedEventArgs e)
        {
            SelectFilteredLicenses(false);
            this.SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();

            return;
        }

        /// <param name="newValue">Desired value of selected parameter.</param>
        private void SelectFilteredLicenses(bool newValue)
        {
            // Rows filtered out of the grid are not touched, while rows hidden only by a collapsed
            // group are. Example: with a filter showing three of ten rows, exactly those three
            // change.
            List<int> filteredHandles = GetDataRowHandles(this.gridControlRuntimeLicenses);

            foreach (int handle in filteredHandles)
            {
                object row = this.gridControlRuntimeLicenses.GetRow(handle);
                RuntimeLicenseViewModel rlvm = row as RuntimeLicenseViewModel;
                // GetDataRowHandles never returns group rows, so every handle here maps to
                // a RuntimeLicenseViewModel row.
                rlvm.IsSelected = newValue;
            }

            return;
        }

        private void menuItemSelectFilteredLicenses_Click(Object sender, RoutedEventArgs e)
        {
            SelectFilteredLicenses(true);
            this.SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();

            return;
        }

        /// <summary>
        /// Returns the data rows that pass the current filter, including rows hidden inside
        /// collapsed groups by descending into them. Rows of expanded groups are already counted
        /// as visible rows, so they are not added twice.
        /// </summary>
        private static List<int> GetDataRowHandles(DevExpress.Xpf.Grid.GridControl grid)
        {
            List<int> handles = new List<int>();
            // Each visible index is checked once. Data rows are added directly, and group rows
            // contribute their children only when collapsed.
            for (int visibleIndex = 0; visibleIndex < grid.VisibleRowCount; visibleIndex++)
            {
                int rowHandle = grid.GetRowHandleByVisibleIndex(visibleIndex);
                if (grid.IsGroupRowHandle(rowHandle))
                {
                    // Children of an expanded group are visible rows later in this loop, so only
                    // collapsed groups are walked here. Example: group A expanded with 2 rows and
                    // group B collapsed with 3 rows give visible rows A, a1, a2 and B. The result
                    // is a1, a2 and B's three children, five handles in all.
                    if (!grid.IsGroupRowExpanded(rowHandle))
                        handles.AddRange(GetDataRowHandlesInGroup(grid, rowHandle));
                }
                else
                    handles.Add(rowHandle);
            }
            return handles;
        }

        private static List<int> GetDataRowHandlesInGroup(DevExpress.Xpf.Grid.GridControl grid, int groupRowHandle)
        {
            List<int> handles = new List<int>();
            // Recurses through nested groups whatever their expanded state, so with two grouping
            // levels every data row under the group is reached.
            for (int childIndex = 0; childIndex < grid.GetChildRowCount(groupRowHandle); childIndex++)
            {
                int rowHandle = grid.GetChildRowHandle(groupRowHandle, childIndex);
                if (grid.IsGroupRowHandle(rowHandle))
                    handles.AddRange(GetDataRowHandlesInGroup(grid, rowHandle));
                else
                    handles.Add(rowHandle);
            }
            return handles;
        }

        /// <summary>
        /// On a group row, the installation select and deselect items are enabled only when the
        /// grid is grouped by installation set name and the focused group sits at that column's
        /// grouping level. Example: grouped by name and then by kind, a level-0 name group enables
        /// them, while a level-1 kind group disables them. On a data row, their enabled state is
        /// left as it was.
        /// </summary>
        private void gridControlRuntimeLicenses_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            DevExpress.Xpf.Grid.GridControl grid = sender as DevExpress.Xpf.Grid.GridControl;
            if (grid == null)
            {
                return;
            }

            if (grid.IsGroupRowHandle(grid.View.FocusedRowHandle))
            {
                bool enableGroupEditing = (gridColumnRtIsName.IsGrouped) && (gridColumnRtIsName.GroupIndex == grid.GetRowLevelByRowHandle(grid.View.FocusedRowHandle));
                menuItemSelectLicensesOfInstallation.IsEnabled = enableGroupEditing;
                menuItemDeSelectLicensesOfInstallation.IsEnabled = enableGroupEditing;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the event to a local first, so a subscriber that detaches between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }

            return;
        }



        /// <summary>
        /// Triggered after the value of the "IsSelected" column was changed. Only triggered when cell value
        /// has also changed, i.e. never triggered if value is set to same value.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tableViewRtLicenses_CellValueChanging(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            // Recomputes the runtime header state from the row's old and new IsSelected values
            // before the grid commits the edit. The bulk select handlers recompute it from all
            // rows instead.
            DevExpress.Xpf.Grid.TableView view = sender as DevExpress.Xpf.Grid.TableView;
            if (view == null)
            {
                return;
            }

            DevExpress.Xpf.Grid.GridColumn focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            DevExpress.Xpf.Grid.RowData focusedRowData = view.FocusedRowData;
            RuntimeLicenseViewModel rtlvm = focusedRowData.Row as RuntimeLicenseViewModel;
            if (rtlvm == null)
            {
                return;
            }

            if (focusedColumn.FieldName == "IsSelected")
            {
                bool? newValue = e.Value as bool?;
                bool? oldValue = e.OldValue as bool?;

                this.SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic(rtlvm, oldValue, newValue);
            }
        }

        private void treeListViewKeyDisk_ShowingEditor(Object sender, DevExpress.Xpf.Grid.TreeList.TreeListShowingEditorEventArgs e)
        {
            TreeListView view = sender as TreeListView;
            if (view == null)
            {
                return;
            }

            ColumnBase focusedColumn = view.FocusedColumn;
            if (focusedColumn == null)
            {
                return;
            }

            RowData focusedRowData = view.FocusedRowData;
            KeyDiskViewModel focusedKdvm = focusedRowData.Row as KeyDiskViewModel;
            if (focusedKdvm == null)
            {
                return;
            }

            return;
        }

        /// <summary>
        /// Handle click event of button at Refresh button at Dongle info tab.
        /// </summary>
        /// <seealso cref="RefreshConnectedDongles"/>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonRefreshAvailableDongles_Click(object sender, RoutedEventArgs e)
        {
            RefreshConnectedDongles();

            return;
        }

        /// <summary>
        /// Handle Load event of "Dongle info".
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tabItemConnectedDongles_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the dongle list on the UI thread without the progress overlay, then shows the
        /// no-dongles note only when IsAnyDongleConnected is not true.
        /// </summary>
        private void RefreshConnectedDongles()
        {
            DongleViewModel.Refresh();

            if (DongleViewModel.IsAnyDongleConnected == true)
            {
                this.richTextBoxNoDonglesAvailable.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.richTextBoxNoDonglesAvailable.Visibility = Visibility.Visible;
            }

            return;
        }

        /// <summary>
        /// Handle selection changed event of grid control.
        /// </summary>
        /// <remarks>
        /// As described at https://www.devexpress.com/Support/Center/Question/Details/Q437435, we
        /// have to get the source of the event as parameter here.
        /// 
        /// There is no way to only get events of TabControl, we only get SelectionChanged event from TreeView children
        /// if we catch this event here.
        /// </remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tabControlLicensingUseCases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Refreshes the dongle list each time its tab becomes selected. A SelectionChanged
            // event from an inner grid or list is ignored because its Source is not this tab
            // control.
            TabControl ctrl = sender as TabControl;

            // See https://www.devexpress.com/Support/Center/Question/Details/Q437435, we have to get the source
            // of the event as parameter here.
            if ((ctrl != null) && (this.tabControlLicensingUseCases == (e.Source as TabControl)))
            {
                if (ctrl.SelectedItem == this.tabItemConnectedDongles)
                {
                    RefreshConnectedDongles();
                }
            }

            return;
        }

        /// <summary>
        /// Copies the focused row's local file to a path the user chooses, starting from the same
        /// file name. AddExtension is off, so the name is used exactly as typed. CopyTo overwrites
        /// an existing file. A failure is logged with both paths and shown with a warning icon.
        /// </summary>
        private void menuItemLocalCopy_Click(Object sender, RoutedEventArgs e)
        {
            TreeListNode node = this.treeListViewKeyDisk.FocusedNode;
            if (node != null)
            {
                KeyDiskViewModel selectedItem = node.Content as KeyDiskViewModel;
                if (selectedItem != null)
                {
                    FileInfo info = selectedItem.Item.LocalFullPath;

                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.AddExtension = false;
                    dlg.InitialDirectory = torneTec.SessionManagerGUI.Utils.MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastLocalCopyPath);
                    dlg.CheckPathExists = true;
                    dlg.FileName = info.Name;

                    bool? showDialogResult = dlg.ShowDialog();

                    // save the path for next time
                    Properties.Settings.Default.LastLocalCopyPath = torneTec.SessionManagerGUI.Utils.MruPathAccessor.StoreLastDirectory(showDialogResult, Properties.Settings.Default.LastLocalCopyPath, dlg.FileName);
                    Properties.Settings.Default.Save();

                    if (showDialogResult == true)
                    {
                        string destination = dlg.FileName;
                        try
                        {
                            info.CopyTo(destination, true);
                        }
                        catch(Exception ex)
                        {
                            MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed copying '{0}' to local destination '{1}'.",
                                info.FullName, destination), ex, false);
                            MessageHandler.Instance.WriteToLogAndDisplay(String.Format(
                                Properties.Resources.LicView_CreateLocalCopy, info.Name, destination),
                                Properties.Resources.IM_CaptionInstallationManager, 
                                MessageBoxButton.OK, MessageBoxImage.Exclamation, false);
                        }
                    }
                }
            }

            return;
        }

        private void menuItemMergeRemoveSelected_Click(Object sender, RoutedEventArgs e)
        {
            RemoveSelectedKeyDiskItems();

            treeListControlKeyDisk.RefreshData();
        }

        /// <summary>
        /// Gathers the removal targets from the checked rows. A checked root is added once. A
        /// checked child is added itself, but only if its parent is not already in the list, which
        /// depends on the parent coming earlier in the table. Each target then goes through the
        /// same deselect-and-clear path as a single removal.
        /// </summary>
        private void RemoveSelectedKeyDiskItems()
        {
            List<KeyDiskViewModel> temp = new List<KeyDiskViewModel>(KeyDiskViewModel.Table);
            List<KeyDiskViewModel> toBeDeleted = new List<KeyDiskViewModel>();

            foreach (KeyDiskViewModel item in temp)
            {
                if (item.IsSelected == true)
                {
                    if (item.IsRoot == true)
                    {
                        if (!toBeDeleted.Contains(item))
                        {
                            toBeDeleted.Add(item);
                        }
                    }
                    else
                    {
                        KeyDiskViewModel parent = item.Parent;
                        if (!toBeDeleted.Contains(parent))
                        {
                            toBeDeleted.Add(item);
                        }
                    }
                }
            }

            foreach (KeyDiskViewModel item in toBeDeleted)
            {
                UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(item));
            }
        }

        /// <summary>
        /// Renews runtime licenses from one chosen runtime license file on a worker.
        /// TriggerUIUpdates runs first in the completion handler and also in the catch, so
        /// dependent UI is updated whether the worker finished or could not start.
        /// </summary>
        private void buttonPromoteByFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.InitialDirectory = torneTec.SessionManagerGUI.Utils.MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastUpdateLicensesByfile);
            fileDialog.Filter = Properties.Resources.Lic_RuntimeLicenseFilesFilter;
            fileDialog.Multiselect = false;
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            bool? showDialogResult = fileDialog.ShowDialog();

            // save the path for next time
            Properties.Settings.Default.LastUpdateLicensesByfile = torneTec.SessionManagerGUI.Utils.MruPathAccessor.StoreLastDirectory(showDialogResult, Properties.Settings.Default.LastUpdateLicensesByfile, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (showDialogResult == true)
            {
                try
                {
                    bool success = true;

                    DoWorkAsyncronously(
                        (object a, DoWorkEventArgs b) =>
                        {
                            MessageHandler.Instance.WriteToLog(String.Format("Renew licenses by file '{0}'", fileDialog.FileName), false);
                            success &= RuntimeLicenseViewModel.RenewLicensesByFile(fileDialog.FileName);
                        },
                        "Renewing licenses...",
                        (object a, RunWorkerCompletedEventArgs b) =>
                        {
                            RuntimeLicenseViewModel.TriggerUIUpdates();
                            StopProgressBar();
                            ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                            if (!MessageHandler.Instance.WorkerFailed(b, "Renewing licenses by file failed.") && success)
                            {
                                NotifyUserActionCompleted("Renewing licenses completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Renewing licenses failed.");
                            }
                        }
                    );
                }
                catch (Exception ex)
                {
                    // Ensure updates of UI elements that depend on backup data...
                    RuntimeLicenseViewModel.TriggerUIUpdates();
                    string actionDescription = "Renewing licenses by file failed.";
                    MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                    NotifyUserActionCompleted(actionDescription);
                }
            }

            return;
        }

        /// <summary>
        /// Renews licenses with the keystore as the source, in the same flow as renewing by file.
        /// No dialog comes first, so the worker starts at once.
        /// </summary>
        private void buttonPromoteByKeystore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool success = true;

                DoWorkAsyncronously(
                    (object a, DoWorkEventArgs b) =>
                    {
                        MessageHandler.Instance.WriteToLog(String.Format("Renew licenses by Keystore"), false);
                        success &= RuntimeLicenseViewModel.RenewLicensesByKeyStore();
                    },
                    "Renewing licenses...",
                    (object a, RunWorkerCompletedEventArgs b) =>
                    {
                        RuntimeLicenseViewModel.TriggerUIUpdates();
                        StopProgressBar();
                        ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                        if (!MessageHandler.Instance.WorkerFailed(b, "Renewing licenses by keystore failed.") && success)
                        {
                            NotifyUserActionCompleted("Renewing licenses completed.");
                        }
                        else
                        {
                            NotifyUserActionCompleted("Renewing licenses failed.");
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                // Ensure updates of UI elements that depend on backup data...
                RuntimeLicenseViewModel.TriggerUIUpdates();
                string actionDescription = "Renewing licenses by keystore failed.";
                MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                NotifyUserActionCompleted(actionDescription);
            }

            return;
        }

        /// <summary>
        /// Opens the renew-and-add dialog in keystore mode, with true as the second constructor
        /// argument. On OK, a backup baseline is created before the work starts, so a restore point
        /// exists for the configuration before the change.
        /// </summary>
        private void buttonPromoteAndAddByKeystore_Click(object sender, RoutedEventArgs e)
        {
            ConfigurePromoteAndAddLicenses config = new ConfigurePromoteAndAddLicenses(sessionManager, true);
            config.Owner = Application.Current.MainWindow;
            config.Title = Properties.Resources.IM_CaptionInstallationManager;
            bool? result = config.ShowDialog();

            // If user did not cancel dialog, we additionally create a backup
            if (result.Value == true)
            {
                RuntimeLicenseViewModel.CreateBaseline(String.Empty, "Automatic license configuration backup created before 'renew and add by keystore'.");
            }
           
            if (result == true)
            {
                PromoteAndAddLicensesAsynchronously(config.GetSelectedLicenses(), config.GetSelectedInstallationSets(), config.GetLicenseFiles(),
                    config.IsStrategyForceAddAll, config.IsStrategyAddAccordingInstalledLicenses);
            }
        }

        /// <summary>
        /// Maps the two dialog flags to a strategy only when exactly one is true. Force-add-all
        /// alone gives ForceAddAll, and add-according-installed alone gives
        /// AddAccordingInstalledLicense. Both true or both false give Unknown. Initial is
        /// overwritten in every case.
        /// </summary>
        private void PromoteAndAddLicensesAsynchronously(List<string> selectedLicenses, List<IInstallationSet> selectedInstallationSets,
            List<string> licenseFiles, bool IsStrategyForceAddAll, bool IsStrategyAddAccordingInstalledLicenses)
        {
            RuntimeLicenseViewModel.RenewAndAddStrategy strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.Initial;
            if ((IsStrategyForceAddAll == true) && (IsStrategyAddAccordingInstalledLicenses == false))
            {
                 strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.ForceAddAll;
            }
            else if ((IsStrategyForceAddAll == false) && (IsStrategyAddAccordingInstalledLicenses == true))
            {
                strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.AddAccordingInstalledLicense;
            }
            else
            {
                strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.Unknown;
            }

            try
            {
                bool success = true;

                // The lists and the strategy are captured by the worker lambda and read on the
                // worker thread, after this method has already returned.
                DoWorkAsyncronously(
                    (object a, DoWorkEventArgs b) =>
                    {
                        MessageHandler.Instance.WriteToLog(String.Format("Renew and add licenses."), false);
                        success &= RuntimeLicenseViewModel.PromoteAndAddLicenses(selectedLicenses, selectedInstallationSets, licenseFiles, strategy);
                    },
                    "Renewing/Adding licenses...",
                    (object a, RunWorkerCompletedEventArgs b) =>
                    {
                        RuntimeLicenseViewModel.TriggerUIUpdates();
                        StopProgressBar();
                        ApplicationState.Instance.AppWindow.SetTabItemAccessibilityDuringInstallationManagerActionLicenses(true);
                        if (!MessageHandler.Instance.WorkerFailed(b, "Renewing/Adding licenses failed.") && success)
                        {
                            NotifyUserActionCompleted("Renewing/Adding licenses completed.");
                        }
                        else
                        {
                            NotifyUserActionCompleted("Renewing/Adding licenses failed.");
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                // Ensure updates of UI elements that depend on backup data...
                RuntimeLicenseViewModel.TriggerUIUpdates();
                string actionDescription = "Renewing/Adding licenses by file failed.";
                MessageHandler.Instance.WriteExceptionToLog(actionDescription, ex, true);
                NotifyUserActionCompleted(actionDescription);
            }

            return;
        }

        /// <summary>
        /// File mode of the same flow: the dialog is opened with false, and the baseline
        /// description names renewing and adding by file.
        /// </summary>
        private void buttonPromoteAndAddByFile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurePromoteAndAddLicenses config = new ConfigurePromoteAndAddLicenses(sessionManager, false);
            config.Owner = Application.Current.MainWindow;
            config.Title = Properties.Resources.IM_CaptionInstallationManager;
            bool? result = config.ShowDialog();

            // If user did not cancel dialog, we additionally create a backup
            if (result.Value == true)
            {
                RuntimeLicenseViewModel.CreateBaseline(String.Empty, "Automatic license configuration backup created before 'renew and add by file'.");
            }
           
            if (result == true)
            {
                PromoteAndAddLicensesAsynchronously(config.GetSelectedLicenses(), config.GetSelectedInstallationSets(), config.GetLicenseFiles(),
                    config.IsStrategyForceAddAll, config.IsStrategyAddAccordingInstalledLicenses);
            }
        }

        /// <summary>
        /// Lists the selected runtime licenses in a dialog for confirmation. On OK, a backup
        /// baseline is taken before removal, and the header state is recomputed afterwards because
        /// the remaining rows changed.
        /// </summary>
        private void buttonRemoveSelectedLicenses_Click(object sender, RoutedEventArgs e)
        {
            List<RuntimeLicenseViewModel> selectedLicenses = RuntimeLicenseViewModel.ReportSelectedRuntimeLicenses();

            SelectedRuntimeLicensesView window = new SelectedRuntimeLicensesView(selectedLicenses);
            window.Owner = Application.Current.MainWindow;
            window.Title = Properties.Resources.IM_CaptionInstallationManager;
            bool result = (bool)window.ShowDialog();

            if (result == true)
            {
                // If user did not cancel dialog, we additionally create a backup
                RuntimeLicenseViewModel.CreateBaseline(String.Empty, "Automatic license configuration backup created before removing selected licenses.");
                RuntimeLicenseViewModel.RemoveSelectedLicenses();
                this.SelectAllRuntimeLic =  RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
            }

            return;
        }

        /// <summary>
        /// Asks for confirmation in a warning box. Only OK creates a backup baseline, removes
        /// expired licenses and recomputes the header state. Cancel changes nothing.
        /// </summary>
        private void buttonRemoveExpiredLicenses_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.LicView_RemoveExpired,
                Properties.Resources.IM_CaptionInstallationManager, 
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, false);

            if(result == MessageBoxResult.OK)
            {
                // Safety backup of runtime license file...
                RuntimeLicenseViewModel.CreateBaseline(String.Empty, "Automatic license configuration backup created before removing expired licenses.");
                RuntimeLicenseViewModel.RemoveExpiredLicenses();

                this.SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
            }

            return;
        }

        /// <summary>
        /// Includes the selected licenses in the license check. Unlike the remove actions, no
        /// backup baseline is taken first.
        /// </summary>
        private void buttonIncludeSelectedLicensesInLicenseCheck_Click(object sender, RoutedEventArgs e)
        {
            RuntimeLicenseViewModel.ActivateSelectedLicenses();

            return;
        }

        /// <summary>
        /// Excludes the selected licenses from the license check, also without a backup baseline.
        /// </summary>
        private void buttonRemoveSelectedLicensesFromLicenseCheck_Click(object sender, RoutedEventArgs e)
        {
            RuntimeLicenseViewModel.DeActivateSelectedLicenses();

            return;
        }

        /// <summary>
        /// CreateBaseline returns the timestamp of the new backup. An empty or whitespace result
        /// counts as no baseline created and is shown with the empty-string message. The user's
        /// annotation is trimmed before use.
        /// </summary>
        private void buttonCreateBackup_Click(object sender, RoutedEventArgs e)
        {
            CreateLicBaseline window = new CreateLicBaseline();
            window.Owner = Application.Current.MainWindow;
            window.Title = Properties.Resources.IM_CaptionInstallationManager;
            bool? dialogResult = window.ShowDialog();

            if ((dialogResult.HasValue == true) && (dialogResult.Value == true))
            {
                String timestamp = RuntimeLicenseViewModel.CreateBaseline(window.Annotation.Trim(), "User triggered license configuration backup.");

                if (String.IsNullOrWhiteSpace(timestamp) == true)
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        Properties.Resources.LicView_Baseline_EmptyString,
                        Properties.Resources.IM_CaptionInstallationManager, 
                        MessageBoxButton.OK, MessageBoxImage.Information, true);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        String.Format(Properties.Resources.LicView_Baseline_Created, timestamp),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Information, false);
                }
            }

            return;
        }

        /// <summary>
        /// Restores through LicenseBackupManager by the chosen backup's timestamp and reports the
        /// outcome. RefreshForRestore runs after any OK, including a failed restore, so the view is
        /// reloaded either way.
        /// </summary>
        private void buttonRestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            RestoreLicBaseline window = new RestoreLicBaseline(RuntimeLicenseViewModel.LicenseBackups);
            window.Owner = Application.Current.MainWindow;
            window.Title = Properties.Resources.IM_CaptionInstallationManager;
            bool? dialogResult = window.ShowDialog();

            if ((dialogResult.HasValue == true) && (dialogResult.Value == true))
            {
                // This actually should not happen, because buttom in window is disabled if no baseline is selected....
                if (window.SelectedBackup != null)
                {
                    bool success = torneTec.SessionManagerGUI.Utils.LicenseBackupManager.Instance.Restore(window.SelectedBackup.TimeStamp);

                    if (success == true)
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(
                            String.Format("Restored license configuration backup to baseline {0}", window.SelectedBackup.TimeStamp),
                            Properties.Resources.IM_CaptionInstallationManager,
                            MessageBoxButton.OK, MessageBoxImage.Information, false);
                    }
                    else
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(
                            String.Format("Failed to restore license configuration backup to baseline {0}. Please contact torneTec support.",
                            window.SelectedBackup.TimeStamp),
                            Properties.Resources.IM_CaptionInstallationManager,
                            MessageBoxButton.OK, MessageBoxImage.Error, false);
                    }
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        "Failed to restore license configuration backup. Please contact torneTec support.",
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Error, false);
                }

                RuntimeLicenseViewModel.RefreshForRestore();
            }

            return;
        }

        /// <summary>
        /// Only OK applies the dialog's edits. Its LicenseBackups list and its ToBeDeleted items go
        /// to SyncLicenseBackupWithDisk. Cancel discards every change made in the dialog.
        /// </summary>
        private void buttonManageBackups_Click(object sender, RoutedEventArgs e)
        {
            ManageLicenseBaseline window = new ManageLicenseBaseline(RuntimeLicenseViewModel.LicenseBackups);
            window.Owner = Application.Current.MainWindow;
            window.Title = Properties.Resources.IM_CaptionInstallationManager;
            bool? dialogResult = window.ShowDialog();

            if ((dialogResult.HasValue == true) && (dialogResult.Value == true))
            {
                // by copy constructor, we avoid modifying the collection over which
                // we iterate while removing items (throws otherwise an exception).
                RuntimeLicenseViewModel.SyncLicenseBackupWithDisk(new List<torneTec.SessionManagerGUI.Utils.LicenseBackupItem>(window.LicenseBackups),
                    window.ToBeDeleted);

                // trigger update of combo button...
                RuntimeLicenseViewModel.RefreshForRestore();
            }

            return;
        }

        #region License borrowing

        private void tabItemLicenseBorrowing_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void buttonLogin_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonLbChangePassword_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonLicBorChangePassword_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonLicBCheckOut_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonLicBReturnSelected_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void checkBoxLicBSelectAll_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void checkBoxLicBSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void checkBoxLicBSelectAll_Checked_1(object sender, RoutedEventArgs e)
        {
        }

        private void checkBoxLicBSelectAll_Unchecked_1(object sender, RoutedEventArgs e)
        {
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void gridControlLicenses_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void gridControlLicenseBorrowing_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void gridControlLicenseBorrowing_CustomUnboundColumnData(object sender, GridColumnDataEventArgs e)
        {
        }

        private void tableViewLicenseBorrowing_CellValueChanging(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
        }

        #endregion
    }
}
