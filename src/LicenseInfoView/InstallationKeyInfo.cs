namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Row of the Installation Keys grid: the content of a selected key file of the key store.
    /// </summary>
    public class InstallationKeyInfo
    {
        private static readonly ObservableCollection<InstallationKeyInfo> table = new ObservableCollection<InstallationKeyInfo>();

        public static ObservableCollection<InstallationKeyInfo> Table
        {
            get { return table; }
        }

        public string FileName { get; private set; }

        public string CDName { get; private set; }

        public string KeyName { get; private set; }

        public string Version { get; private set; }

        public string CDBuildNo { get; private set; }

        public string CDVersion { get; private set; }

        public string Product { get; private set; }

        internal static void Add(KeyDiskViewModel kdvm) => throw new NotImplementedException();

        internal static void Remove(KeyDiskViewModel kdvm) => throw new NotImplementedException();
    }
}
