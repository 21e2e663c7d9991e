namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using ICSharpCode.SharpZipLib.Zip;
    using torneTec.SessionManagerGUI.LicenseKeyStore;
    using torneTec.SessionManagerGUI.UserMessages;

    /// <summary>
    /// Row of the key store tree: a file of the key store, or a file inside a container.
    /// </summary>
    public class KeyDiskViewModel : INotifyPropertyChanged
    {
        private static readonly ObservableCollection<KeyDiskViewModel> table = new ObservableCollection<KeyDiskViewModel>();

        private bool? isSelected = false;

        private KeyDiskViewModel(KeyStoreItem item, KeyDiskViewModel parent)
        {
            this.Item = item;
            this.Parent = parent;
            this.Id = parent == null ? item.Uuid : parent.Id + "/" + item.FileName;
            this.ParentId = parent == null ? null : parent.Id;
            this.Children = new List<KeyDiskViewModel>();
            this.RuntimeInfo = new List<RuntimeLicenseInfo>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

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

        public bool? IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Gets where the file came from; a file of a container is shown inside the container's path.
        /// </summary>
        public string Path
        {
            get { return System.IO.Path.Combine(this.Item.SourceDirectory, this.Item.FileName); }
        }

        public string FileName
        {
            get { return this.Item.FileName; }
        }

        public string Releases { get; private set; }

        public string Date
        {
            get { return this.Item.Date.ToString("yyyy-MM-dd HH:mm:ss"); }
        }

        public string Annotation
        {
            get
            {
                return this.Item.Annotation;
            }

            set
            {
                this.Item.Annotation = value;
                this.OnPropertyChanged("Annotation");
            }
        }

        public string Dongles { get; private set; }

        public string Kind
        {
            get { return this.Item.Kind.ToString(); }
        }

        /// <summary>
        /// Adds the rows of a key store item and of its files.
        /// </summary>
        public static void Add(KeyStoreItem item)
        {
            if (item == null)
            {
                return;
            }

            var root = new KeyDiskViewModel(item, null);
            table.Add(root);
            AddDisplayInfo(root);
            foreach (var child in item.Children)
            {
                var row = new KeyDiskViewModel(child, root);
                root.Children.Add(row);
                table.Add(row);
                AddDisplayInfo(row);
            }
        }

        /// <summary>
        /// Sets the release names and dongle numbers shown for a row; a container shows those of its files.
        /// </summary>
        public static void AddDisplayInfo(KeyDiskViewModel kdvm)
        {
            var items = kdvm.Item.Children.Count > 0 ? kdvm.Item.Children : new List<KeyStoreItem> { kdvm.Item };
            kdvm.Releases = string.Join(", ", items.Select(i => i.Release).Where(r => r.Length > 0).Distinct());
            kdvm.Dongles = string.Join(", ", items.SelectMany(i => i.Dongles).Distinct());
            kdvm.OnPropertyChanged("Releases");
            kdvm.OnPropertyChanged("Dongles");
        }

        /// <summary>
        /// Removes the row; a root takes its file out of the key store.
        /// </summary>
        public static void Clear(KeyDiskViewModel kdvm)
        {
            table.Remove(kdvm);
            if (kdvm.IsRoot)
            {
                KeyStore.Instance.Clear(kdvm.Item);
            }
        }

        /// <summary>
        /// Gets the rows of the container tree the row belongs to, root first.
        /// </summary>
        public static List<KeyDiskViewModel> CollectTreeNodes(KeyDiskViewModel kdvm)
        {
            var root = kdvm.Parent ?? kdvm;
            var nodes = new List<KeyDiskViewModel> { root };
            nodes.AddRange(root.Children);
            return nodes;
        }

        public static void InvertSelected(KeyDiskViewModel root)
        {
            root.IsSelected = root.IsSelected != true;
            foreach (var child in root.Children)
            {
                child.IsSelected = root.IsSelected;
            }
        }

        /// <summary>
        /// Gets the state of the select-all box, counting the changing row with its new value.
        /// </summary>
        public static bool? UpdateSelectAllKeyDisks(KeyDiskViewModel kdvm, bool? oldValue, bool? newValue)
        {
            return RuntimeLicenseViewModel.SelectionState(table.Count(row => (row == kdvm ? newValue : row.IsSelected) == true), table.Count);
        }

        /// <summary>
        /// Selects or deselects every file and fills the merged grids accordingly.
        /// </summary>
        public static void UpdateKeyDiskViewModel(bool? isChecked)
        {
            if (isChecked != null)
            {
                foreach (var root in table.Where(row => row.IsRoot).ToList())
                {
                    SetSelected(root, (bool)isChecked);
                }
            }
        }

        private static void SetSelected(KeyDiskViewModel kdvm, bool value)
        {
            kdvm.IsSelected = value;
            InstallationKeyInfo.Remove(kdvm);
            RuntimeLicenseInfo.Remove(kdvm);
            if (value && kdvm.Item.Kind == FileKind.KeyFile)
            {
                InstallationKeyInfo.Add(kdvm);
            }
            else if (value && kdvm.Item.Kind == FileKind.RuntimeFile)
            {
                RuntimeLicenseInfo.Add(kdvm);
            }

            foreach (var child in kdvm.Children)
            {
                SetSelected(child, value);
            }
        }

        public static void SetAnnotationForSelected(string annotation)
        {
            foreach (var row in table.Where(row => row.IsSelected == true))
            {
                row.Annotation = annotation;
                row.SaveChangesToDisk();
            }
        }

        /// <summary>
        /// Gets the local paths of all runtime license files of the key store.
        /// </summary>
        public static List<string> GetLocalRuntimeLicenseFilePaths()
        {
            return table.Where(row => row.Item.Kind == FileKind.RuntimeFile).Select(row => row.Item.LocalFullPath.FullName).ToList();
        }

        /// <summary>
        /// Reports what a merge of the selected files holds: the releases (installations) of the key
        /// files; as standalone the key files of no known release and the runtime license files with
        /// no license of such a key file's version; and the count of selected licenses of no such version.
        /// </summary>
        public static void CollectInformationAboutMergedKeyDisk(out int nonRelatedLicenseCounter, out List<string> installationNameList, out List<string> standaloneRuntimeLicenseList, out List<string> standaloneKeyList)
        {
            var selected = table.Where(row => row.IsSelected == true).ToList();
            var keys = selected.Where(row => row.Item.Kind == FileKind.KeyFile).ToList();
            var related = keys.Where(row => row.Item.Release.Length > 0).ToList();
            var versions = related.Select(row => row.Item.KeyFile.Version).ToList();
            installationNameList = related.Select(row => row.Item.Release).Distinct().ToList();
            standaloneKeyList = keys.Except(related).Select(row => row.Path).ToList();
            standaloneRuntimeLicenseList = selected.Where(row => row.Item.Kind == FileKind.RuntimeFile && !row.RuntimeInfo.Any(info => versions.Contains(info.Version)))
                .Select(row => row.Path).ToList();
            nonRelatedLicenseCounter = RuntimeLicenseInfo.Table.Count(info => info.IsSelected && !versions.Contains(info.Version));
        }

        /// <summary>
        /// Writes a packed key disk: a zip of the selected key files and a license.dsp holding the
        /// selected runtime licenses (the best one of each license).
        /// </summary>
        public static bool MergeKeyDisk(string targetPath)
        {
            try
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var zip = new ZipOutputStream(File.Create(targetPath)))
                {
                    foreach (var row in table.Where(row => row.IsSelected == true && row.Item.Kind == FileKind.KeyFile).ToList())
                    {
                        PutEntry(zip, names, System.IO.Path.GetFileName(row.FileName), File.ReadAllBytes(row.Item.LocalFullPath.FullName));
                    }

                    var lines = RuntimeLicenseInfo.Table.Where(info => info.IsSelected).Select(info => info.Item.LicenseFileLine + Environment.NewLine).ToList();
                    if (lines.Count > 0)
                    {
                        PutEntry(zip, names, "license.dsp", Encoding.UTF8.GetBytes(string.Concat(lines)));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to write the packed key disk: " + targetPath, ex, true);
                return false;
            }
        }

        /// <summary>
        /// Adds a zip entry; a name already used gets a number before its extension.
        /// </summary>
        private static void PutEntry(ZipOutputStream zip, HashSet<string> names, string name, byte[] content)
        {
            var unique = name;
            for (int i = 2; !names.Add(unique); i++)
            {
                unique = System.IO.Path.GetFileNameWithoutExtension(name) + "_" + i + System.IO.Path.GetExtension(name);
            }

            zip.PutNextEntry(new ZipEntry(unique));
            zip.Write(content, 0, content.Length);
        }

        /// <summary>
        /// Saves the annotations of the row's key store item.
        /// </summary>
        public void SaveChangesToDisk()
        {
            KeyStore.Instance.SaveToFile((this.Parent ?? this).Item);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
