namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using torneTec.SessionManagerGUI.FileAccessor;
    using torneTec.SessionManagerGUI.LicenseLifeAccessor;
    using torneTec.SessionManagerGUI.SessionManagerView;
    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerGUI.Utils;
    using torneTec.SessionManagerGUI.Validator;
    using torneTec.SessionManagerInterfaces;

    /// <summary>
    /// Row of the Runtime Licenses grid: one entry of the license file of an installation set.
    /// </summary>
    public class RuntimeLicenseViewModel : INotifyPropertyChanged
    {
        public enum RenewAndAddStrategy
        {
            Initial,
            ForceAddAll,
            AddAccordingInstalledLicense,
            Unknown
        }

        private static readonly ObservableCollection<RuntimeLicenseViewModel> table = new ObservableCollection<RuntimeLicenseViewModel>();

        private readonly IInstallationSet installationSet;

        private readonly RuntimeLicenseFileAccessor accessor;

        private bool isSelected;

        private RuntimeLicenseViewModel(int id, int parentId, IInstallationSet installationSet, RuntimeLicenseFileAccessor accessor, RuntimeLicenseItem license)
        {
            this.Id = id;
            this.ParentId = parentId;
            this.installationSet = installationSet;
            this.accessor = accessor;
            this.License = license;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static ObservableCollection<RuntimeLicenseViewModel> Table
        {
            get { return table; }
        }

        /// <summary>
        /// The backups, listed anew on each call, so a dialog may change the collection it gets.
        /// </summary>
        public static ObservableCollection<LicenseBackupItem> LicenseBackups
        {
            get { return LicenseBackupManager.Instance.GetLicenseBackupItems(); }
        }

        #region Row properties

        public RuntimeLicenseItem License { get; private set; }

        public int Id { get; private set; }

        /// <summary>
        /// Number of the row's installation set.
        /// </summary>
        public int ParentId { get; private set; }

        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }

        public string ExpirationDate { get { return this.License.IsPermanent ? "permanent" : this.License.ExpirationDate; } }

        public bool IsExpired { get { return this.License.IsExpired; } }

        public bool IsActive { get { return this.License.IsActive; } }

        public string Kind { get { return this.License.KindAsString; } }

        public string IdentificationNumber { get { return this.License.DongleNumber; } }

        /// <summary>
        /// Whether the WIBU dongle of a node license is connected; null for other licenses.
        /// </summary>
        public bool? DongleAvailable { get; private set; }

        public string Info { get { return this.License.Info; } }

        public string Name { get { return this.License.Name; } }

        public string Type { get { return this.License.TypeAsString; } }

        public string Version { get { return this.License.TrimmedVersion; } }

        public string Note { get; private set; }

        public string InstSetCategory { get { return new InstallationSetInfo(this.installationSet).CategoryDisplayName; } }

        public string InstSetDisplayName { get { return this.installationSet.DisplayName; } }

        public string InstSetPath { get { return this.installationSet.RootDirectory; } }

        /// <summary>
        /// Display name of the set's product whose unique name is the license name.
        /// </summary>
        public string Product
        {
            get { return ProductDisplayName(new[] { this.installationSet }, this.Name); }
        }

        #endregion

        /// <summary>
        /// Display name of the first product of the sets whose unique name is the given name.
        /// </summary>
        internal static string ProductDisplayName(IEnumerable<IInstallationSet> sets, string uniqueName)
        {
            return sets.SelectMany(s => s.Products).Where(p => String.Equals(p.UniqueName, uniqueName, StringComparison.OrdinalIgnoreCase)).Select(p => p.DisplayName).FirstOrDefault();
        }

        /// <summary>
        /// Fills the table with the entries of the sets' license files; a file that cannot be
        /// read completely is left out, as saving it would drop its unread lines. Sets that name
        /// the same file share its one accessor.
        /// </summary>
        internal static bool ReadToCache(ISessionManager sessionManager)
        {
            bool success = true;
            try
            {
                WibuLifeAccessor.Instance.Initialize(sessionManager);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed reading the dongles.", ex, true);
                success = false;
            }

            table.Clear();
            RcpHilLicenseFileCloner.Instance.Clear();
            int parentId = 0;
            Dictionary<string, RuntimeLicenseFileAccessor> accessors = new Dictionary<string, RuntimeLicenseFileAccessor>(StringComparer.OrdinalIgnoreCase);
            foreach (IInstallationSet set in sessionManager.InstallationSets)
            {
                parentId++;
                foreach (string path in OwnLicenseFiles(set))
                {
                    string fullPath = Path.GetFullPath(path);
                    RuntimeLicenseFileAccessor accessor;
                    if (!accessors.TryGetValue(fullPath, out accessor))
                    {
                        accessor = new RuntimeLicenseFileAccessor();
                        if (!Load(accessor, path))
                        {
                            success = false;
                            continue;
                        }

                        accessors.Add(fullPath, accessor);
                    }

                    foreach (RuntimeLicenseItem item in accessor.RuntimeLicenseItems)
                    {
                        RuntimeLicenseViewModel row = new RuntimeLicenseViewModel(table.Count, parentId, set, accessor, item);
                        row.UpdateDongleAvailable();
                        table.Add(row);
                    }
                }
            }

            return success;
        }

        #region Selection

        internal static void SetIsSelectedForAll(bool? value)
        {
            if (value.HasValue)
            {
                foreach (RuntimeLicenseViewModel row in table)
                {
                    row.IsSelected = value.Value;
                }
            }
        }

        internal static bool? UpdateSelectAllRuntimeLic()
        {
            return SelectionState(table.Count(r => r.IsSelected), table.Count);
        }

        /// <summary>
        /// State of the header check box while the row's selection changes to the new value.
        /// </summary>
        internal static bool? UpdateSelectAllRuntimeLic(RuntimeLicenseViewModel row, bool? oldValue, bool? newValue)
        {
            return SelectionState(table.Count(r => r != row && r.IsSelected) + (newValue == true ? 1 : 0), table.Count);
        }

        /// <summary>
        /// State of a header check box: true if all rows are selected, false if none, else null.
        /// </summary>
        internal static bool? SelectionState(int selected, int count)
        {
            if (selected == 0)
            {
                return false;
            }

            return selected == count ? true : (bool?)null;
        }

        internal static void SelectLicensesOfInstallation(bool newValue, string installationName)
        {
            foreach (RuntimeLicenseViewModel row in table.Where(r => r.InstSetDisplayName == installationName))
            {
                row.IsSelected = newValue;
            }
        }

        internal static List<RuntimeLicenseViewModel> ReportSelectedRuntimeLicenses()
        {
            return table.Where(r => r.IsSelected).ToList();
        }

        #endregion

        #region Dongles

        /// <summary>
        /// Reads the connected dongles (worker thread).
        /// </summary>
        internal static void ComputeAvailableDongles()
        {
            WibuLifeAccessor.Instance.Initialize(ApplicationState.Instance.SessionManager);
        }

        /// <summary>
        /// Shows the dongles read last in the rows (UI thread).
        /// </summary>
        internal static void RefreshAvailableDongles()
        {
            foreach (RuntimeLicenseViewModel row in table)
            {
                row.UpdateDongleAvailable();
            }
        }

        private void UpdateDongleAvailable()
        {
            string note = String.Empty;
            this.DongleAvailable = this.License.IsNodeLicense ? WibuLifeAccessor.Instance.IsAvailable(this, out note) : (bool?)null;
            this.Note = note;
            this.OnPropertyChanged("DongleAvailable");
            this.OnPropertyChanged("Note");
        }

        #endregion

        #region Changing the license files

        /// <summary>
        /// Writes the license files of the table back and updates the RCP &amp; HIL clones.
        /// </summary>
        internal static void DumpToDisk()
        {
            if (PreconditionValidator.Instance.CanModifyRuntimeLicenseFiles)
            {
                Save(table);
            }
        }

        /// <summary>
        /// Reads the license files anew after a worker changed them.
        /// </summary>
        internal static void TriggerUIUpdates()
        {
            ReadToCache(ApplicationState.Instance.SessionManager);
        }

        internal static bool RenewLicensesByFile(string path)
        {
            return Merge(new List<string> { path }, null, ApplicationState.Instance.SessionManager.InstallationSets, RenewAndAddStrategy.Initial);
        }

        internal static bool RenewLicensesByKeyStore()
        {
            return Merge(KeyDiskViewModel.GetLocalRuntimeLicenseFilePaths(), null, ApplicationState.Instance.SessionManager.InstallationSets, RenewAndAddStrategy.Initial);
        }

        internal static bool PromoteAndAddLicenses(List<string> licenseIDs, List<IInstallationSet> installationSets, List<string> licenseFiles, RenewAndAddStrategy strategy)
        {
            if (strategy != RenewAndAddStrategy.ForceAddAll && strategy != RenewAndAddStrategy.AddAccordingInstalledLicense)
            {
                MessageHandler.Instance.WriteToLog(String.Format("Unknown renew and add strategy: {0}", strategy), true);
                return false;
            }

            return Merge(licenseFiles, licenseIDs, installationSets, strategy);
        }

        internal static void RemoveSelectedLicenses()
        {
            Remove(table.Where(r => r.IsSelected).ToList());
        }

        internal static void RemoveExpiredLicenses()
        {
            Remove(table.Where(r => r.License.IsExpired).ToList());
        }

        internal static void ActivateSelectedLicenses()
        {
            SetActive(true);
        }

        internal static void DeActivateSelectedLicenses()
        {
            SetActive(false);
        }

        /// <summary>
        /// Renews the entries of the sets' license files from the active entries of the given
        /// files (only of the given license IDs, if any): an entry takes the content of a stronger
        /// one of the same license. Entries not installed are added as the strategy says
        /// (Initial: none; AddAccordingInstalledLicense: those whose name and version are
        /// installed).
        /// </summary>
        private static bool Merge(IEnumerable<string> licenseFiles, List<string> licenseIDs, IEnumerable<IInstallationSet> sets, RenewAndAddStrategy strategy)
        {
            bool success = true;
            List<RuntimeLicenseItem> sources = new List<RuntimeLicenseItem>();
            foreach (string file in licenseFiles)
            {
                RuntimeLicenseFileAccessor source = new RuntimeLicenseFileAccessor();
                if (Load(source, file))
                {
                    sources.AddRange(source.RuntimeLicenseItems.Where(i => i.IsActive && (licenseIDs == null || licenseIDs.Contains(i.DongleNumber))));
                }
                else
                {
                    success = false;
                }
            }

            foreach (IInstallationSet set in sets)
            {
                foreach (string path in OwnLicenseFiles(set))
                {
                    // A missing file is created when licenses are added to it.
                    RuntimeLicenseFileAccessor target = new RuntimeLicenseFileAccessor();
                    if (!Load(target, path) && File.Exists(path))
                    {
                        success = false;
                        continue;
                    }

                    foreach (RuntimeLicenseItem source in sources)
                    {
                        IList<RuntimeLicenseItem> installed = target.RuntimeLicenseItems;
                        if (installed.Contains(source))
                        {
                            continue;
                        }

                        RuntimeLicenseItem weaker = installed.FirstOrDefault(i => i.IsOtherIdenticalButStronger(source));
                        if (weaker != null)
                        {
                            target.UpdateContent(weaker, source);
                        }
                        else if (strategy == RenewAndAddStrategy.ForceAddAll
                            || (strategy == RenewAndAddStrategy.AddAccordingInstalledLicense && installed.Any(i => i.Name == source.Name && i.Version == source.Version)))
                        {
                            target.AddContent(source);
                        }
                    }
                }
            }

            RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
            return success;
        }

        private static void Remove(List<RuntimeLicenseViewModel> rows)
        {
            foreach (RuntimeLicenseViewModel row in rows)
            {
                row.accessor.RemoveItem(row.License);
                table.Remove(row);
            }

            Save(rows);
        }

        private static void SetActive(bool active)
        {
            List<RuntimeLicenseViewModel> rows = ReportSelectedRuntimeLicenses();
            foreach (RuntimeLicenseViewModel row in rows)
            {
                row.License.IsActive = active;
                row.OnPropertyChanged("IsActive");
            }

            Save(rows);
        }

        private static void Save(IEnumerable<RuntimeLicenseViewModel> rows)
        {
            foreach (RuntimeLicenseFileAccessor accessor in rows.Select(r => r.accessor).Distinct().ToList())
            {
                accessor.Save();
            }

            RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
        }

        /// <summary>
        /// The license files of the set that are read and written: in an RCP &amp; HIL set from 7.2
        /// on, the second file is a clone of the first.
        /// </summary>
        private static List<string> OwnLicenseFiles(IInstallationSet set)
        {
            List<string> paths = set.LicenseFilePaths.ToList();
            if (paths.Count > 1 && new InstallationSetInfo(set).IsRCPAndHILGreaterEqual72)
            {
                RcpHilLicenseFileCloner.Instance.DemandClone(paths[0], paths[1]);
                paths.RemoveAt(1);
            }

            return paths;
        }

        private static bool Load(RuntimeLicenseFileAccessor accessor, string path)
        {
            bool loaded = accessor.TryLoad(path);
            if (!loaded)
            {
                MessageHandler.Instance.WriteToLog(String.Format("Failed loading runtime license file: {0}", path), true);
            }

            return loaded;
        }

        #endregion

        #region Backups

        /// <summary>
        /// Backs the license files up; returns the backup's time stamp, empty on failure.
        /// </summary>
        internal static string CreateBaseline(string userAnnotation, string toolAnnotation)
        {
            try
            {
                return LicenseBackupManager.Instance.CreateBaseline(userAnnotation, toolAnnotation);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to create license configuration backup.", ex, true);
                return String.Empty;
            }
        }

        /// <summary>
        /// Reads the backups and the license files anew after a restore or deletion.
        /// </summary>
        internal static void RefreshForRestore()
        {
            try
            {
                LicenseBackupManager.Instance.RefreshBaselines();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed reading the license configuration backups.", ex, true);
            }

            TriggerUIUpdates();
        }

        internal static void SyncLicenseBackupWithDisk(List<LicenseBackupItem> toBeSynchronized, List<LicenseBackupItem> toBeDeleted)
        {
            LicenseBackupManager.Instance.SyncLicenseBackupWithDisk(toBeSynchronized, toBeDeleted);
        }

        #endregion

        internal static bool GetContainedLicenseIDs(string file, out List<string> licenseIDs)
        {
            return GetContainedLicenseIDs(new List<string> { file }, out licenseIDs);
        }

        /// <summary>
        /// The license IDs (dongle numbers) of the files' entries; false if a file cannot be read.
        /// </summary>
        internal static bool GetContainedLicenseIDs(List<string> files, out List<string> licenseIDs)
        {
            bool success = true;
            licenseIDs = new List<string>();
            foreach (string file in files)
            {
                RuntimeLicenseFileAccessor accessor = new RuntimeLicenseFileAccessor();
                if (Load(accessor, file))
                {
                    licenseIDs.AddRange(accessor.GetDongles());
                }
                else
                {
                    success = false;
                }
            }

            return success;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
