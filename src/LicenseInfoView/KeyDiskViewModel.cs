namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using torneTec.SessionManagerGUI.LicenseKeyStore;

    /// <summary>
    /// Row of the key store tree: a file of the key store, or a file inside a container.
    /// </summary>
    public class KeyDiskViewModel
    {
        private static readonly ObservableCollection<KeyDiskViewModel> table = new ObservableCollection<KeyDiskViewModel>();

        public static ObservableCollection<KeyDiskViewModel> Table
        {
            get { return table; }
        }

        public string Id { get; private set; }

        public string ParentId { get; private set; }

        public KeyDiskViewModel Parent { get; private set; }

        public List<KeyDiskViewModel> Children { get; private set; }

        public KeyStoreItem Item { get; private set; }

        public List<RuntimeLicenseInfo> RuntimeInfo { get; private set; }

        public bool IsRoot
        {
            get { return this.Parent == null; }
        }

        public bool? IsSelected { get; set; }

        public string Path { get; private set; }

        public string FileName { get; private set; }

        public string Releases { get; private set; }

        public string Date { get; private set; }

        public string Annotation { get; set; }

        public string Dongles { get; private set; }

        public string Kind { get; private set; }

        public static void Add(KeyStoreItem item) => throw new NotImplementedException();

        public static void AddDisplayInfo(KeyDiskViewModel kdvm) => throw new NotImplementedException();

        public static void Clear(KeyDiskViewModel kdvm) => throw new NotImplementedException();

        public static List<KeyDiskViewModel> CollectTreeNodes(KeyDiskViewModel kdvm) => throw new NotImplementedException();

        public static void InvertSelected(KeyDiskViewModel root) => throw new NotImplementedException();

        public static bool? UpdateSelectAllKeyDisks(KeyDiskViewModel kdvm, bool? oldValue, bool? newValue) => throw new NotImplementedException();

        public static void UpdateKeyDiskViewModel(bool? isChecked) => throw new NotImplementedException();

        public static void SetAnnotationForSelected(string annotation) => throw new NotImplementedException();

        public static List<string> GetLocalRuntimeLicenseFilePaths() => throw new NotImplementedException();

        public static void CollectInformationAboutMergedKeyDisk(out int nonRelatedLicenseCounter, out List<string> installationNameList, out List<string> standaloneRuntimeLicenseList, out List<string> standaloneKeyList) => throw new NotImplementedException();

        public static bool MergeKeyDisk(string targetPath) => throw new NotImplementedException();

        public void SaveChangesToDisk() => throw new NotImplementedException();
    }
}
