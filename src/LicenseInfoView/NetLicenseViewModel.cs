/*
 * Builds a static table with one row per license file path of each installation set. Each row
 * holds the license server host and port read from the license.dat in that file's folder.
 * ReadToCache rebuilds the table. The header check box helpers count and select only rows whose
 * license file holds network licenses. SetLicServerAndPortForSelected changes the selected
 * writable rows and writes each row's license.dat through NetLicenseFileAccessor. Property setters
 * raise PropertyChanged so the grid follows changes.
 */
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using torneTec.SessionManagerGUI.FileAccessor;
    using torneTec.SessionManagerInterfaces;

    /// <summary>
    /// Row of the Network Licenses grid: the license server of one license file of an
    /// installation set, kept in the license.dat beside the file.
    /// </summary>
    public class NetLicenseViewModel : INotifyPropertyChanged
    {
        private static readonly ObservableCollection<NetLicenseViewModel> table = new ObservableCollection<NetLicenseViewModel>();

        /// <summary>
        /// Set only in ReadToCache. This is the file SaveChangesToDisk writes.
        /// </summary>
        private string licenseDatPath;

        private bool isSelected;

        private string licenseServerName;

        private string licenseServerPort;

        public event PropertyChangedEventHandler PropertyChanged;

        public static ObservableCollection<NetLicenseViewModel> Table
        {
            get { return table; }
        }

        public string Name { get; private set; }

        public bool IsSelected
        {
            get { return this.isSelected; }
            set { this.isSelected = value; this.OnPropertyChanged("IsSelected"); }
        }

        public string InstallationRoot { get; private set; }

        public string LicenseServerName
        {
            get { return this.licenseServerName; }
            set { this.licenseServerName = value; this.OnPropertyChanged("LicenseServerName"); }
        }

        public string LicenseServerPort
        {
            get { return this.licenseServerPort; }
            set { this.licenseServerPort = value; this.OnPropertyChanged("LicenseServerPort"); }
        }

        /// <summary>
        /// True where the license.dat cannot be written.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// True where the license file holds network licenses.
        /// </summary>
        public bool IsNetworkLicense { get; private set; }

        internal static bool ReadToCache(ISessionManager sessionManager)
        {
            bool success = true;
            // Rows from an earlier read are dropped first, so repeated calls do not duplicate
            // rows.
            table.Clear();
            foreach (IInstallationSet set in sessionManager.InstallationSets)
            {
                foreach (string path in set.LicenseFilePaths)
                {
                    RuntimeLicenseFileAccessor accessor = new RuntimeLicenseFileAccessor();
                    accessor.TryLoad(path);
                    NetLicenseViewModel row = new NetLicenseViewModel();
                    row.Name = set.DisplayName;
                    row.InstallationRoot = set.RootDirectory;
                    // For a license file at X\lic.txt, this is X\license.dat, whether or not that
                    // file exists yet.
                    row.licenseDatPath = Path.Combine(Path.GetDirectoryName(path), "license.dat");
                    row.IsNetworkLicense = accessor.ContainsNetworkLicenses();
                    row.IsReadOnly = !CanWrite(row.licenseDatPath);
                    // Host and port stay empty when no license.dat exists.
                    string host = String.Empty, hostID, port = String.Empty;
                    if (File.Exists(row.licenseDatPath))
                    {
                        // success turns false once any read fails and stays false. The row is
                        // still added either way.
                        success &= NetLicenseFileAccessor.Read(row.licenseDatPath, out host, out hostID, out port);
                    }

                    // The fields are assigned directly while the row is still being built.
                    row.licenseServerName = host;
                    row.licenseServerPort = port;
                    table.Add(row);
                }
            }

            return success;
        }

        internal static void SaveChangesToDisk(NetLicenseViewModel row)
        {
            NetLicenseFileAccessor.Write(row.licenseDatPath, row.LicenseServerName, row.LicenseServerPort);
        }

        /// <summary>
        /// Selects all rows with network licenses, or deselects all rows.
        /// </summary>
        internal static void UpdateNetLicViewModel(bool? isChecked)
        {
            if (isChecked.HasValue)
            {
                foreach (NetLicenseViewModel row in table)
                {
                    // Checking selects only network-license rows, and all others are cleared
                    // either way. A null, indeterminate state changes nothing.
                    row.IsSelected = isChecked.Value && row.IsNetworkLicense;
                }
            }
        }

        /// <summary>
        /// State of the header check box over the rows with network licenses while the row's
        /// selection changes to the new value.
        /// </summary>
        internal static bool? UpdateSelectAllNetLic(NetLicenseViewModel row, bool? oldValue, bool? newValue)
        {
            // Counts the other selected rows plus the changing row's new value against the number
            // of network-license rows. For example, with 2 network rows, one selected and the
            // other turning true gives 2 of 2, so true. Turning false gives 1 of 2, so null.
            return RuntimeLicenseViewModel.SelectionState(table.Count(r => r != row && r.IsSelected) + (newValue == true ? 1 : 0), table.Count(r => r.IsNetworkLicense));
        }

        /// <summary>
        /// Sets the server and port of the selected writable rows and writes their license.dat.
        /// </summary>
        internal static void SetLicServerAndPortForSelected(string server, string port)
        {
            // Read-only rows keep their values even when selected.
            foreach (NetLicenseViewModel row in table.Where(r => r.IsSelected && !r.IsReadOnly))
            {
                // Trimmed, so stray spaces from the input are not written.
                row.LicenseServerName = server.Trim();
                row.LicenseServerPort = port.Trim();
                SaveChangesToDisk(row);
            }
        }

        private static bool CanWrite(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    // Opening for write and closing at once tests access without changing the
                    // file. A denial lands in the catch.
                    using (File.Open(file, FileMode.Open, FileAccess.Write))
                    {
                    }
                }

                // A file not yet present counts as writable when its folder exists.
                return Directory.Exists(Path.GetDirectoryName(file));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the handler keeps it from turning null between the check and the call.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
