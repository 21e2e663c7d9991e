using System.Linq;
using System.Windows;
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using torneTec.SessionManagerInterfaces;
    using System.Collections.ObjectModel;
    /// <summary>
    /// Row for one connected dongle. All rows live in the shared static Table.
    /// </summary>
    public class DongleViewModel
    {
        private IDongle dongle;

        //static function needed, because this class does not have a dependency property
        public static ObservableCollection<DongleViewModel> Table
        {
            get
            {
                return table;
            }
        }
        private static ObservableCollection<DongleViewModel> table = new ObservableCollection<DongleViewModel>();

        private DongleViewModel(IDongle dongle)
        {
            this.dongle = dongle;
        }

        public int LicenseID
        {
            get { return this.dongle.LicenseIdentificationNumber; }
        }

        /// <summary>
        /// Flag to indicate use by installation set by user.
        /// </summary>
        public bool UsedByInstallationSet { get; private set; }
        /// <summary>
        /// Refill table with values.
        /// </summary>
        internal static bool Refresh()
        {
            // Dongle and license information are refreshed before Dongles is read, so the table
            // reflects the current hardware.
            ISessionManager sm = ApplicationState.Instance.SessionManager;
            sm.RefreshDongleInformation();
            sm.RefreshLicenseInformation();

            // Rows are rebuilt from scratch. Bindings to Table see a clear followed by adds.
            Table.Clear();

            foreach (IDongle dongle in sm.Dongles)
            {
                DongleViewModel newEntry = new DongleViewModel(dongle);
                // Every listed dongle is marked as used, whatever the installation sets actually
                // use.
                newEntry.UsedByInstallationSet = true;
                Table.Add(newEntry);
            }

            // Return the error state from sm
            return sm.ReadingDongleInfoFailed;
        }

        /// <summary>
        /// Do some dongles exist?
        /// </summary>
        public static bool IsAnyDongleConnected
        {
            get
            {
                // Reflects the last Refresh, not the live hardware.
                return Table.Count > 0;
            }
        }
    }
}
