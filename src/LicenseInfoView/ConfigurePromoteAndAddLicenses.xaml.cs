using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerInterfaces;
using DevExpress.Xpf.Grid;


namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Dialog to configure adding licenses to an installation.
    /// Data binding is used to determine the enabled state of most controls. To simplify implementation code-behind
    /// members of the controls are accessed (instead of binding their enabled states also).
    /// </summary>
    public partial class ConfigurePromoteAndAddLicenses : Window, INotifyPropertyChanged
    {
        private string licenseFile = string.Empty;

        private bool useKeyStore;

        private ISessionManager sessionManager;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionManager">session manager providing installation sets</param>
        /// <param name="useKeyStore">whether to show controls for selection of keystore related controls</param>
        public ConfigurePromoteAndAddLicenses(ISessionManager sessionManager,
                                              bool useKeyStore)
        {
            this.useKeyStore = useKeyStore;

            this.sessionManager = sessionManager;

            // The placeholder goes through the property so the bound path box shows it;
            // GetLicenseFiles skips it unless a file of that name exists.
            LicenseFile = "<open a runtime license file>";

            DongleTable = new System.Collections.ObjectModel.ObservableCollection<PromoteAndAddDongles>();
            InstallationSetTable = new System.Collections.ObjectModel.ObservableCollection<PromoteAndAddInstallationSet>();

            // Caption setup below needs the named controls, so it must follow InitializeComponent.
            InitializeComponent();

            // The caption is rebuilt in code because its text depends on whether the key store or
            // a file is used.
            richTextBoxCaption.Document.Blocks.Clear();
            Paragraph captionBase;
            if (this.useKeyStore)
            {
                captionBase = new Paragraph(new Italic(new Run("Renew and add licenses by keystore.")));
            }
            else
            {
                captionBase = new Paragraph(new Italic(new Run("Renew and add licenses by file.")));
            }
            captionBase.Inlines.Add(new LineBreak());
            captionBase.Background = SystemColors.InfoBrush;
            captionBase.FontFamily = new FontFamily("Segoe UI");
            captionBase.Padding = new Thickness(0.0);
            richTextBoxCaption.Document.Blocks.Add(captionBase);

            // Set last so Checked handlers raised while the XAML sets IsChecked="True" do nothing
            // before the controls exist; the Loaded handler then applies the initial state.
            initialized = true;
        }

        /// <summary>
        /// False until the constructor finishes; guards the column and tab updates in the radio
        /// button handlers.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Property LicenseFile
        /// </summary>
        public string LicenseFile
        {
            get
            {
                return licenseFile;
            }
            set
            {
                // Raises PropertyChanged only on a real change, so re-selecting the same file does
                // not refresh bindings.
                if (value != licenseFile)
                {
                    licenseFile = value;
                    OnPropertyChanged("LicenseFile");
                }
            }
        }

        /// <summary>
        /// Initially populate the installation set list when window has been loaded
        /// </summary>
        private void windowConfigurePromoteAndAddLicenses_Loaded(object sender, RoutedEventArgs e)
        {
            // Filled on Loaded, so every installation set of the session manager appears in the
            // grid, each wrapped for the selection check box.
            foreach (IInstallationSet instSet in sessionManager.InstallationSets)
            {
                this.InstallationSetTable.Add(new PromoteAndAddInstallationSet(instSet));
            }
            if (this.useKeyStore)
            {
                // In key store mode no file can be chosen, so the path row is hidden and license
                // IDs come from the local runtime license files instead.
                this.gridLicenseFile.Visibility = Visibility.Collapsed;
                List<string> licenseFiles;
                licenseFiles = KeyDiskViewModel.GetLocalRuntimeLicenseFilePaths();

                List<string> licenseIDs;
                // If reading the key store files fails, the license table stays empty and no
                // message is shown.
                if (RuntimeLicenseViewModel.GetContainedLicenseIDs(licenseFiles, out licenseIDs))
                {
                    AddToDongleTable(licenseIDs);
                }
            }

            // Both calls end on their own tab, so the license tab is the one shown after loading.
            InitUIForInstallationSetAll();
            InitUIForDongleAll();
        }

        /// <summary>
        /// Make the table of license IDs available
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<PromoteAndAddDongles> DongleTable { get; private set; }

        /// <summary>
        /// Make tableInstallationSets (List of InstallationSet wrapper) available
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<PromoteAndAddInstallationSet> InstallationSetTable { get; private set; }

        /// <summary>
        /// OK buttoon pressed - Close with DialogResult = true.
        /// </summary>
        private void buttonPromoteAndAddOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// Refresh UI to "Renew and add licenses to all installation sets"
        /// </summary>
        private void radioButtonInstallationSetAll_Checked(object sender, RoutedEventArgs e)
        {
            InitUIForInstallationSetAll();
        }

        /// <summary>
        /// Hide the selection column of the installation sets and show their tab
        /// </summary>
        private void InitUIForInstallationSetAll()
        {
            // Called from Loaded and from the Checked handler; before initialization the grid
            // columns must not be touched.
            if (initialized)
            {
                // hide the IsSelected column
                this.gridColumnIsSelectedInstallationSet.Visible = false;
                this.tabControlConfig.SelectedItem = this.tabItemInstallationSet;
                this.tableViewInstallationSets.BestFitColumns();
            }
        }

        /// <summary>
        /// Refresh UI to "Renew and add licenses to selected installation sets"
        /// </summary>
        private void radioButtonInstallationSetCustom_Checked(object sender, RoutedEventArgs e)
        {
            if (initialized)
            {
                // show the IsSelected column
                this.gridColumnIsSelectedInstallationSet.Visible = true;
                this.tabControlConfig.SelectedItem = this.tabItemInstallationSet;
                this.tableViewInstallationSets.BestFitColumns();
            }
        }

        /// <summary>
        /// Refresh UI to "Renew and add all licenses"
        /// </summary>
        private void radioButtonDongleAll_Checked(object sender, RoutedEventArgs e)
        {
            InitUIForDongleAll();
        }

        /// <summary>
        /// Hide the selection column of the licenses and show their tab
        /// </summary>
        private void InitUIForDongleAll()
        {
            if (initialized)
            {
                // hide the IsSelected column
                this.gridColumnIsSelectedLicenseID.Visible = false;
                this.tabControlConfig.SelectedItem = this.tabItemLicenseID;
                this.tableViewLicenseID.BestFitColumns();
            }
        }

        /// <summary>
        /// Refresh UI to "Renew and add selected licenses"
        /// </summary>
        private void radioButtonDongleCustom_Checked(object sender, RoutedEventArgs e)
        {
            if (initialized)
            {
                // show the IsSelected column
                gridColumnIsSelectedLicenseID.Visible = true;
                this.tabControlConfig.SelectedItem = this.tabItemLicenseID;
                this.tableViewLicenseID.BestFitColumns();
            }
        }

        /// <summary>
        /// Warn the user on the chances he credited to add all licenses.
        /// </summary>
        private void radioButtonForceAddAllLicenses_Checked(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBoxResult answer =
                MessageHandler.Instance.WriteToLogAndDisplay("Adding all licenses to an installation set usually is neither required nor recommended. See documentation for further details.\n\nConfirm to proceed by pressing OK or Cancel to abort.",
                                                             Properties.Resources.IM_CaptionInstallationManager,
                                                             System.Windows.MessageBoxButton.OKCancel,
                                                             System.Windows.MessageBoxImage.Exclamation,
                                                             false);
            // Any answer but OK reverts to the default strategy, so force-add is only kept after
            // explicit confirmation.
            if (answer != MessageBoxResult.OK)
            {
                // switch back to default behavior.
                this.radioButtonAddExistingLicenses.IsChecked = true;
            }
        }

        private void buttonLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = MruPathAccessor.GetLastDirectory(Settings.Default.LastAddLicensesForInstallation);
            ofd.Filter = Properties.Resources.Lic_RuntimeLicenseFilesFilter;
            ofd.Multiselect = false;
            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;
            bool? result = ofd.ShowDialog();
            // The last directory is stored even on cancel; the helper decides from the result
            // whether to keep the old path.
            Settings.Default.LastAddLicensesForInstallation = MruPathAccessor.StoreLastDirectory(result,
                Settings.Default.LastAddLicensesForInstallation,
                ofd.FileName);
            Settings.Default.Save();

            if (result==true)
            {
                // The path is set before reading so the box shows the chosen file even if reading
                // it fails.
                LicenseFile = ofd.FileName;
                AddContainedLicenseIDs(ofd.FileName);
            }
        }

        private void AddContainedLicenseIDs(string filename)
        {
            // Choosing a new file replaces the table, so licenses from a previously chosen file
            // are dropped.
            DongleTable.Clear();

            List<string> licenseIDs;
            if (RuntimeLicenseViewModel.GetContainedLicenseIDs(filename, out licenseIDs))
            {
                AddToDongleTable(licenseIDs);
            }
            else
            {
                // On failure the table stays empty after the clear above, and GetSelectedLicenses
                // returns an empty list.
                string msg =
                    string.Format("Failed reading license file: '{0}'. Please contact torneTec support.", filename);
                MessageHandler.Instance.WriteToLogAndDisplay(msg,
                    Properties.Resources.IM_CaptionInstallationManager,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, true);
            }
        }

        private void AddToDongleTable(List<string> LicenseIDs)
        {
            // The set seeds with IDs already in the table so repeated and duplicate IDs are added
            // only once, keeping the first order, e.g. A, B, A gives A, B.
            System.Collections.Generic.HashSet<string> set = new System.Collections.Generic.HashSet<string>();
            foreach (PromoteAndAddDongles existingElement in this.DongleTable)
            {
                if (!set.Contains(existingElement.LicenseID))
                {
                    set.Add(existingElement.LicenseID);
                }
            }

            foreach (string LicenseID in LicenseIDs)
            {
                if (!set.Contains(LicenseID))
                {
                    this.DongleTable.Add(new PromoteAndAddDongles(LicenseID));
                    set.Add(LicenseID);
                }
            }
        }

        /// <summary>
        /// implementation of setting an attribute, that is notifying changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region non-lambda expression event handlers

        /// <summary>
        /// Switch tab to Licences because grid is already visible
        /// </summary>
        private void radioButtonDongleAll_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = this.tabItemLicenseID;
        }

        /// <summary>
        /// Switch tab to Licences because grid is already visible
        /// </summary>
        private void radioButtonDongleCustom_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = this.tabItemLicenseID;
        }

        /// <summary>
        /// Switch tab to installation sets because grid is already visible
        /// </summary>
        private void radioButtonInstallationSetAll_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = this.tabItemInstallationSet;
        }

        /// <summary>
        /// Switch tab to installation sets because grid is already visible
        /// </summary>
        private void radioButtonInstallationSetCustom_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = this.tabItemInstallationSet;
        }

        #endregion // non-lambda expression event handlers

        /// <summary>
        /// Retrieve license IDs according to holding information.
        /// </summary>
        /// <returns>List of license IDs for licenses to add</returns>
        internal List<string> GetSelectedLicenses()
        {
            List<string> selected = new List<string>();
            // If neither radio button is checked the result is empty; in custom mode only rows
            // ticked in the Selected column count.
            if (radioButtonDongleAll.IsChecked == true)
            {
                foreach (PromoteAndAddDongles dongle in DongleTable)
                {
                    selected.Add(dongle.LicenseID);
                }
            }
            else if (radioButtonDongleCustom.IsChecked == true)
            {
                foreach (PromoteAndAddDongles dongle in DongleTable)
                {
                    if (dongle.IsSelected)
                    {
                        selected.Add(dongle.LicenseID);
                    }
                }
            }

            return selected;
        }

        /// <summary>
        /// Retrieve installation sets according to holding information.
        /// </summary>
        /// <returns>List of installation set identifiers to copy the licenses to</returns>
        internal List<IInstallationSet> GetSelectedInstallationSets()
        {
            List<IInstallationSet> selected = new List<IInstallationSet>();
            // Same rule as for licenses: all sets, only the ticked ones, or none.
            if (radioButtonInstallationSetAll.IsChecked == true)
            {
                foreach (PromoteAndAddInstallationSet instSet in InstallationSetTable)
                {
                    selected.Add(instSet.InstallationSet);
                }
            }
            else if (radioButtonInstallationSetCustom.IsChecked == true)
            {
                foreach (PromoteAndAddInstallationSet instSet in InstallationSetTable)
                {
                    if (instSet.IsSelected)
                    {
                        selected.Add(instSet.InstallationSet);
                    }
                }
            }
            return selected;
        }

        /// <summary>
        /// License files to share the contained licenses.
        /// This is the local key disk or the selected file
        /// </summary>
        /// <returns>List of paths of license files containing the licenses to move</returns>
        internal List<string> GetLicenseFiles()
        {
            List<string> licenseFiles = new List<string>();
            // In key store mode the local files are read again here, so they may differ from those
            // listed when the dialog loaded.
            if (useKeyStore)
            {
                licenseFiles = KeyDiskViewModel.GetLocalRuntimeLicenseFilePaths();
            }
            else
            {
                // The path is checked first so the placeholder text or a file deleted meanwhile
                // yields an empty list.
                if (File.Exists(LicenseFile))
                {
                    licenseFiles.Add(LicenseFile);
                }
            }

            return licenseFiles;
        }

        /// <summary>
        /// Determine if user wants to add according continued licenses
        /// </summary>
        internal bool IsStrategyAddAccordingInstalledLicenses
        {
            get
            {
                // Reads the radio buttons directly, so it is only meaningful while the dialog's
                // controls still exist.
                return this.radioButtonAddExistingLicenses.IsChecked == true;
            }
        }

        /// <summary>
        /// Determine if user wants to add all licenses of the key disk / license file.
        /// This is recommended only if he knows what he's doing.
        /// </summary>
        internal bool IsStrategyForceAddAll
        {
            get
            {
                return this.radioButtonForceAddAllLicenses.IsChecked == true;
            }
        }

        private void radioButtonAddExistingLicenses_Checked(object sender, RoutedEventArgs e)
        {

        }

    }
}
