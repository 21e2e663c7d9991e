/*
 * Keeps one shared, bindable table of rows for key files. Each row reads its values live from a
 * KeyDiskViewModel and its key file, so nothing is copied at Add time. Add and Remove are the only
 * ways rows enter or leave the table. Add skips a view model already present, and Remove drops
 * every row of it. Product looks the key name up among the products of all installation sets of
 * the current session manager.
 */
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using torneTec.SessionManagerGUI.FileAccessor;

    /// <summary>
    /// Row of the Installation Keys grid: the content of a selected key file of the key store.
    /// </summary>
    public class InstallationKeyInfo
    {
        private static readonly ObservableCollection<InstallationKeyInfo> table = new ObservableCollection<InstallationKeyInfo>();

        private readonly KeyDiskViewModel kdvm;

        private InstallationKeyInfo(KeyDiskViewModel kdvm)
        {
            this.kdvm = kdvm;
        }

        public static ObservableCollection<InstallationKeyInfo> Table
        {
            get { return table; }
        }

        public string FileName
        {
            get { return this.kdvm.Path; }
        }

        public string CDName
        {
            get { return this.kdvm.Item.Release; }
        }

        public string KeyName
        {
            get { return this.Key.KeyName; }
        }

        public string Version
        {
            get { return this.Key.Version; }
        }

        public string CDBuildNo
        {
            // Invariant culture keeps the build number free of culture-specific digit grouping.
            get { return this.Key.CdBuildNumber.ToString(CultureInfo.InvariantCulture); }
        }

        public string CDVersion
        {
            get { return this.Key.CdVersion; }
        }

        /// <summary>
        /// Display name of the product that the key names, among the installation sets' products.
        /// </summary>
        public string Product
        {
            get { return RuntimeLicenseViewModel.ProductDisplayName(ApplicationState.Instance.SessionManager.InstallationSets, this.KeyName); }
        }

        private KeyFileItem Key
        {
            get { return this.kdvm.Item.KeyFile; }
        }

        internal static void Add(KeyDiskViewModel kdvm)
        {
            // Rows are matched by view-model reference, so the same file added twice still gives
            // one row.
            if (!table.Any(info => info.kdvm == kdvm))
            {
                table.Add(new InstallationKeyInfo(kdvm));
            }
        }

        internal static void Remove(KeyDiskViewModel kdvm)
        {
            // ToList copies the matches first, because removing from the collection while Where
            // still enumerates it would throw.
            foreach (var info in table.Where(info => info.kdvm == kdvm).ToList())
            {
                table.Remove(info);
            }
        }
    }
}
