namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using torneTec.SessionManagerGUI.FileAccessor;
    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerGUI.Utils;

    /// <summary>
    /// Represents a drive and runtime licenses.
    /// </summary>
    public class RuntimeLicenseInfo
    {
        private KeyDiskViewModel kdvm;

        private RuntimeLicenseItem rli;

        /// <summary>
        /// Gets all license key information.
        /// </summary>
        public static ObservableCollection<RuntimeLicenseInfo> Table
        {
            get { return RuntimeLicenseInfo.table; }
        }

        /// <summary>
        /// Clears the <see cref="Table"/>.
        /// </summary>
        public static void Clear()
        {
            RuntimeLicenseInfo.table.Clear();
        }

        private static ObservableCollection<RuntimeLicenseInfo> table = new ObservableCollection<RuntimeLicenseInfo>();

        private RuntimeLicenseInfo(KeyDiskViewModel kdvm, RuntimeLicenseItem item)
        {
            this.kdvm = kdvm;
            this.rli = item;
        }

        internal RuntimeLicenseItem Item
        {
            get { return this.rli; }
        }
        internal static void Remove(KeyDiskViewModel kdvm)
        {
            // Only rows recorded on this disk are removed from the shared table. After that the
            // disk's list is emptied, so calling Remove twice does nothing.
            foreach (var item in kdvm.RuntimeInfo)
            {
                RuntimeLicenseInfo.Table.Remove(item);
            }

            kdvm.RuntimeInfo.Clear();
        }

        internal static void Add(KeyDiskViewModel kdvm)
        {
            var fi = kdvm.Item.LocalFullPath;

            RuntimeLicenseFileAccessor acc = new RuntimeLicenseFileAccessor();
            // If loading fails, nothing is added and the selection is left as it was.
            if (!acc.TryLoad(fi.FullName))
            {
                MessageHandler.Instance.WriteToLog(string.Format("Failed loading runtime license file: {0}", fi.FullName), true);
                return;
            }

            RuntimeLicenseInfo info;
            foreach (RuntimeLicenseItem item in acc.RuntimeLicenseItems)
            {
                info = new RuntimeLicenseInfo(kdvm, item);
                RuntimeLicenseInfo.Table.Add(info);
                kdvm.RuntimeInfo.Add(info);
            }

            // Selection is rebuilt over the whole table after each add, because new keys can
            // displace licenses chosen from other disks. Remove does not rebuild it.
            AutoSelect();
        }

        /// <summary>
        /// Automatically selects the active runtime licenses.
        /// </summary>
        private static void AutoSelect()
        {
            // Nested keys are license name, version, dongle number and type. Each leaf holds the
            // best license found so far for that combination.
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>>> map = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>>>();

            foreach (var item in RuntimeLicenseInfo.Table)
            {
                // Every row is reset first, so expired or inactive rows always end up unselected.
                item.IsSelected = false;                                // first deselect all items again

                if (!item.IsExpired && item.rli.IsActive)
                {
                    // find by license name
                    if (!map.ContainsKey(item.LicenseName))
                    {
                        map[item.LicenseName] = new Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>>();
                    }

                    Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>> versionMap = map[item.LicenseName];

                    // find by version
                    if (!versionMap.ContainsKey(item.Version))
                    {
                        versionMap[item.Version] = new Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>();
                    }

                    Dictionary<string, Dictionary<string, RuntimeLicenseInfo>> serialMap = versionMap[item.Version];

                    // find by serial number
                    if (!serialMap.ContainsKey(item.DongleNumber))
                    {
                        serialMap[item.DongleNumber] = new Dictionary<string, RuntimeLicenseInfo>();
                    }

                    Dictionary<string, RuntimeLicenseInfo> licenseTypeMap = serialMap[item.DongleNumber];

                    // find by license type
                    if (!licenseTypeMap.ContainsKey(item.Type))
                    {
                        // The first valid row for a key becomes the current choice. Because it
                        // matches current below, it is selected.
                        licenseTypeMap[item.Type] = item;
                    }

                    // get license in map
                    RuntimeLicenseInfo current = licenseTypeMap[item.Type];

                    if (current == item)
                    {
                        // if they are the same, we found the information in the map
                        item.IsSelected = true;
                    }
                    else
                    {
                        // permanent items are selected first
                        if (current.IsPermanent)
                        {
                            // A permanent current choice is never replaced, even by another
                            // permanent license; the first one wins.
                            continue;
                        }

                        if (item.IsPermanent)
                        {
                            // new permanent dongle found, so it overwrites the old one
                            SetNewItemAsCurrent(item, licenseTypeMap, current);
                        }
                        else
                        {
                            // Between expiring licenses the later date wins. Example: a license
                            // ending in June replaces one ending in March. A row with a date
                            // replaces a current row with no date. A row without a date never
                            // replaces one. On equal dates the earlier row stays.
                            DateTime? currentDate = current.ExpirationDateAsDateTime;
                            DateTime? itemDate = item.ExpirationDateAsDateTime;

                            if (currentDate != null && itemDate != null)
                            {
                                if (currentDate < itemDate)
                                {
                                    SetNewItemAsCurrent(item, licenseTypeMap, current);
                                }
                            }
                            else if (currentDate == null && itemDate != null)
                            {
                                SetNewItemAsCurrent(item, licenseTypeMap, current);
                            }
                        }
                    }
                }
            }
        }

        private static void SetNewItemAsCurrent(RuntimeLicenseInfo newInfo, Dictionary<string, RuntimeLicenseInfo> licenseTypeMap, RuntimeLicenseInfo current)
        {
            // The previous choice is deselected so only one row per key remains selected.
            current.IsSelected = false;
            newInfo.IsSelected = true;

            licenseTypeMap[newInfo.Type] = newInfo;
        }
        /// <summary>
        /// Gets the filename of the license file containing the license key.
        /// </summary>
        public string Filename
        {
            get
            {
                return this.kdvm.Path;
            }
        }

        /// <summary>
        /// Gets the version of the license.
        /// </summary>
        public string Version
        {
            get
            {
                return this.rli.TrimmedVersion;
            }
        }

        /// <summary>
        /// Gets the license name.
        /// </summary>
        public string LicenseName
        {
            get
            {
                return this.rli.Name;
            }
        }

        /// <summary>
        /// Gets the type of license as string.
        /// </summary>
        public string Type
        {
            get
            {
                return this.rli.TypeAsString;
            }
        }

        /// <summary>
        /// Gets the dongle number.
        /// </summary>
        public string DongleNumber
        {
            get
            {
                return this.rli.DongleNumber;
            }
        }

        /// <summary>
        /// Gets the expiration date of the license. 
        /// </summary>
        public string ExpirationDate
        {
            get
            {
                // Permanent licenses show "permanent" whatever date the item holds.
                if (this.Item.IsPermanent)
                {
                    return "permanent";
                }

                return this.rli.ExpirationDate;
            }
        }

        /// <summary>
        /// Gets the expiration date as <see cref="DateTime"/> object.
        /// </summary>
        public DateTime? ExpirationDateAsDateTime
        {
            get
            {
                return this.rli.ExpirationDateAsDateTime;
            }
        }

        /// <summary>
        /// Gets the product name of the license.
        /// </summary>
        public string Product
        {
            get
            {
                return RuntimeLicenseViewModel.ProductDisplayName(ApplicationState.Instance.SessionManager.InstallationSets, this.rli.Name);
            }
        }

        /// <summary>
        /// Gets or sets users remarks about this license.
        /// </summary>
        public string Remarks
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this license is selected.
        /// Selected are all valid license keys. 
        /// </summary>
        public bool IsSelected
        {
            // Set only by AutoSelect. It means this row is the chosen license for its name,
            // version, dongle and type.
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether this license has expired.
        /// </summary>
        public bool IsExpired
        {
            get { return this.Item.IsExpired; }
        }

        /// <summary>
        /// Gets a value indicating whether this license is permanent.
        /// </summary>
        public bool IsPermanent
        {
            get { return this.Item.IsPermanent; }
        }
    }
}
