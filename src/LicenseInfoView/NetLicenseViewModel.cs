namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.ObjectModel;
    using torneTec.SessionManagerInterfaces;

    /// <summary>
    /// Row of the Network Licenses grid: the license server of one license file of an
    /// installation set.
    /// </summary>
    public class NetLicenseViewModel
    {
        private static readonly ObservableCollection<NetLicenseViewModel> table = new ObservableCollection<NetLicenseViewModel>();

        public static ObservableCollection<NetLicenseViewModel> Table
        {
            get { return table; }
        }

        public string Name { get; private set; }

        public bool IsSelected { get; set; }

        public string InstallationRoot { get; private set; }

        public string LicenseServerName { get; set; }

        public string LicenseServerPort { get; set; }

        public bool IsReadOnly { get; private set; }

        public bool IsNetworkLicense { get; private set; }

        internal static bool ReadToCache(ISessionManager sessionManager) => throw new NotImplementedException();

        internal static void SaveChangesToDisk(NetLicenseViewModel row) => throw new NotImplementedException();

        internal static void UpdateNetLicViewModel(bool? isChecked) => throw new NotImplementedException();

        internal static bool? UpdateSelectAllNetLic(NetLicenseViewModel row, bool? oldValue, bool? newValue) => throw new NotImplementedException();

        internal static void SetLicServerAndPortForSelected(string server, string port) => throw new NotImplementedException();
    }
}
