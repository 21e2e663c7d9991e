namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using torneTec.SessionManagerGUI.FileAccessor;
    using torneTec.SessionManagerGUI.Utils;
    using torneTec.SessionManagerInterfaces;

    /// <summary>
    /// Row of the Runtime Licenses grid: one entry of the license file of an installation set.
    /// </summary>
    public class RuntimeLicenseViewModel
    {
        public enum RenewAndAddStrategy
        {
            Initial,
            ForceAddAll,
            AddAccordingInstalledLicense,
            Unknown
        }

        private static readonly ObservableCollection<RuntimeLicenseViewModel> table = new ObservableCollection<RuntimeLicenseViewModel>();

        public static ObservableCollection<RuntimeLicenseViewModel> Table
        {
            get { return table; }
        }

        public static ObservableCollection<LicenseBackupItem> LicenseBackups => throw new NotImplementedException();

        public RuntimeLicenseItem License { get; private set; }

        public bool IsSelected { get; set; }

        public string InstSetDisplayName { get; private set; }

        internal static bool ReadToCache(ISessionManager sessionManager) => throw new NotImplementedException();

        internal static void SetIsSelectedForAll(bool? value) => throw new NotImplementedException();

        internal static bool? UpdateSelectAllRuntimeLic() => throw new NotImplementedException();

        internal static bool? UpdateSelectAllRuntimeLic(RuntimeLicenseViewModel row, bool? oldValue, bool? newValue) => throw new NotImplementedException();

        internal static void SelectLicensesOfInstallation(bool newValue, string installationName) => throw new NotImplementedException();

        internal static void ComputeAvailableDongles() => throw new NotImplementedException();

        internal static void RefreshAvailableDongles() => throw new NotImplementedException();

        internal static void DumpToDisk() => throw new NotImplementedException();

        internal static void TriggerUIUpdates() => throw new NotImplementedException();

        internal static bool RenewLicensesByFile(string path) => throw new NotImplementedException();

        internal static bool RenewLicensesByKeyStore() => throw new NotImplementedException();

        internal static bool PromoteAndAddLicenses(List<string> licenseIDs, List<IInstallationSet> installationSets, List<string> licenseFiles, RenewAndAddStrategy strategy) => throw new NotImplementedException();

        internal static string CreateBaseline(string userAnnotation, string toolAnnotation) => throw new NotImplementedException();

        internal static List<RuntimeLicenseViewModel> ReportSelectedRuntimeLicenses() => throw new NotImplementedException();

        internal static void RemoveSelectedLicenses() => throw new NotImplementedException();

        internal static void RemoveExpiredLicenses() => throw new NotImplementedException();

        internal static void ActivateSelectedLicenses() => throw new NotImplementedException();

        internal static void DeActivateSelectedLicenses() => throw new NotImplementedException();

        internal static void RefreshForRestore() => throw new NotImplementedException();

        internal static void SyncLicenseBackupWithDisk(List<LicenseBackupItem> toBeSynchronized, List<LicenseBackupItem> toBeDeleted) => throw new NotImplementedException();

        internal static bool GetContainedLicenseIDs(string file, out List<string> licenseIDs) => throw new NotImplementedException();

        internal static bool GetContainedLicenseIDs(List<string> files, out List<string> licenseIDs) => throw new NotImplementedException();
    }
}
