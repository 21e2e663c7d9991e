namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;

    using torneTec.SessionManagerGUI.Validator;
    using torneTec.SessionManagerGUI.Utils;
    using torneTec.Common.Matlab;
    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerInterfaces.Enums;
    using System.Windows.Controls;

    /// <summary>
    /// Installation Set Information for ListView Items
    /// </summary>
    public class InstallationSetInfo : INotifyPropertyChanged
    {
        bool isActive = false;
        torneTec.SessionManagerInterfaces.IInstallationSet installationSet;
        bool isRemoveEnabled = false;
        bool isResetToFactoryDefaultsEnabled = false;
        bool isActivateEnabled = false;
        bool isDeactivateEnabled = false;
        string active;
        private bool isSelected = false;
        private string annotation;
        private bool? dependsOnMatlab = null;

        /// <summary>
        /// Event for User Interface (WPF)
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private bool isAnnotationReadOnly;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="installationSet">Installation set</param>
        public InstallationSetInfo(torneTec.SessionManagerInterfaces.IInstallationSet installationSet)
        {
            this.installationSet = installationSet;
            this.IsSelected = false;
            this.Hide = false;
        }

        internal bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }

        public bool Hide
        {
            get;
            set;
        }

        /// <summary>
        /// Underyling IInstallationSet
        /// </summary>
        public torneTec.SessionManagerInterfaces.IInstallationSet InstallationSet
        {
            get
            {
                return this.installationSet;
            }
        }

        /// <summary>
        /// Annotation for user notes
        /// </summary>
        public string Annotation
        {
            get
            {
                return this.annotation;
            }
            set
            {
                if (this.annotation != value)
                {
                    this.annotation = value;
                    this.OnPropertyChanged("Annotation");
                }
            }
        }

        /// <summary>
        /// Check if an installation is RCP&HIL
        /// </summary>
        internal bool IsRCPAndHIL
        {
            get
            {
                // Only RtAppPlt and Classic sets count as RCP & HIL; other kinds return false.
                return (this.Type == InstallationSetKind.RtAppPlt || this.Type == InstallationSetKind.Classic);
            }
        }

        public bool IsRCPAndHILGreaterEqual72
        {
            get
            {
                // Classic sets always yield false here, because only RtAppPlt can reach 7.2 or
                // later.
                bool IsRCPAndHILGreaterEqual72 = false;
                if (this.Type == InstallationSetKind.RtAppPlt)
                {
                    IsRCPAndHILGreaterEqual72 = !IsRCPAndHILLess72;
                }
                return IsRCPAndHILGreaterEqual72;

            }
        }

        /// <summary>
        /// True for RtAppPlt below 7.2 and for every Classic set. Example: 7.1 is true, 7.2 and 8.0
        /// are false.
        /// </summary>
        internal bool IsRCPAndHILLess72
        {
            get
            {
                bool IsRCPAndHILLess72 = false;
                if (this.Type == InstallationSetKind.RtAppPlt)
                {
                    // Any major version below 7 counts as older, whatever the minor version.
                    if (this.InstallationSet.MajorVersion < 7)
                    {
                        IsRCPAndHILLess72 = true;
                    }
                    else if (installationSet.MajorVersion == 7 && this.InstallationSet.MinorVersion < 2)
                    {
                        IsRCPAndHILLess72 = true;
                    }
                }
                else if (this.Type == InstallationSetKind.Classic)
                {
                    IsRCPAndHILLess72 = true;
                }
                return IsRCPAndHILLess72;
            }
        }

        /// <summary>
        /// Only Moc sets below 2.2 return true; other kinds return false. Example: 2.1 is true, 3.0
        /// is false.
        /// </summary>
        internal bool IsMOCLess22
        {
            get
            {
                bool IsMOCLess22 = false;
                if (this.Type == InstallationSetKind.Moc)
                {
                    if (this.InstallationSet.MajorVersion < 2)
                    {
                        IsMOCLess22 = true;
                    }
                    else if (installationSet.MajorVersion == 2 && this.InstallationSet.MinorVersion < 2)
                    {
                        IsMOCLess22 = true;
                    }
                }
                return IsMOCLess22;
            }
        }

        /// <summary>
        /// Only Python extension sets below 1.2 return true. Example: 0.9 and 1.1 are true, 1.2 is
        /// false.
        /// </summary>
        internal bool IsPyExtLess12
        {
            get
            {
                bool IsPyExtLess12 = false;
                if (this.Type == InstallationSetKind.TornetecPythonExtensions)
                {
                    if (this.InstallationSet.MajorVersion < 1)
                    {
                        IsPyExtLess12 = true;
                    }
                    else if (installationSet.MajorVersion == 1 && this.InstallationSet.MinorVersion < 2)
                    {
                        IsPyExtLess12 = true;
                    }
                }
                return IsPyExtLess12;
            }
        }

        /// <summary>
        /// Only AutomationDesk sets below 3.5 return true; Autbox is not checked here, although it
        /// shares the category name.
        /// </summary>
        internal bool IsAUDLess35
        {
            get
            {
                bool isAUDLess35 = false;
                if (Type == InstallationSetKind.AutomationDesk)
                {
                    if (InstallationSet.MajorVersion < 3)
                        isAUDLess35 = true;
                    else if (installationSet.MajorVersion == 3 && InstallationSet.MinorVersion < 5)
                        isAUDLess35 = true;
                }

                return isAUDLess35;
            }
        }

        /// <summary>
        /// Applies to both Tl and TlBlockset. Example: 3.2 is true, 3.3 and 4.0 are false.
        /// </summary>
        internal bool IsTLLess33
        {
            get
            {
                bool IsTLLess33 = false;
                if (this.Type == InstallationSetKind.Tl || this.Type == InstallationSetKind.TlBlockset)
                {
                    if (this.InstallationSet.MajorVersion < 3)
                    {
                        IsTLLess33 = true;
                    }
                    else if (installationSet.MajorVersion == 3 && this.InstallationSet.MinorVersion < 3)
                    {
                        IsTLLess33 = true;
                    }
                }
                return IsTLLess33;
            }
        }

        /// <summary>
        /// check if MATLAB is configurable
        /// </summary>
        public bool HasPreferredMatlab
        {
            get
            {
                // A MATLAB version can be chosen only for RtAppPlt from 7.2, Moc from 2.2, Python
                // extensions from 1.2 and AutomationDesk from 3.5. Each kind fails the other
                // kinds' version checks, so only its own block can set true. Tl is never
                // configurable here.
                bool HasPreferredMatlab = false;
                if (this.InstallationSet.Type == InstallationSetKind.RtAppPlt)
                {
                    if (!IsRCPAndHILLess72)
                    {
                        HasPreferredMatlab = true;
                    }
                }
                if (this.InstallationSet.Type == InstallationSetKind.Moc)
                {
                    if (!IsMOCLess22)
                    {
                        HasPreferredMatlab = true;
                    }
                }
                if (this.InstallationSet.Type == InstallationSetKind.TornetecPythonExtensions)
                {
                    if (!IsPyExtLess12)
                    {
                        HasPreferredMatlab = true;
                    }
                }
                if (this.InstallationSet.Type == InstallationSetKind.AutomationDesk)
                {
                    if (!IsAUDLess35)
                    {
                        HasPreferredMatlab = true;
                    }
                }
                return HasPreferredMatlab;
            }
        }


        /// <summary>
        /// Version
        /// </summary>
        public string Version 
        {
            get
            {
                return this.installationSet.Version;
            }
        }

        /// <summary>
        /// Root Directory
        /// </summary>
        public string RootDirectory
        {
            get
            {
                return this.installationSet.RootDirectory;
            }
        }

        /// <summary>
        /// Type
        /// </summary>
        public torneTec.SessionManagerInterfaces.Enums.InstallationSetKind Type
        {
            get
            {
                return this.installationSet.Type;
            }
        }

        /// <summary>
        /// Display Name
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.installationSet.DisplayName;
            }
        }

        /// <summary>
        /// Check if Installation Set can be activated
        /// </summary>
        public bool CanActivate
        {
            get
            {
                return this.installationSet.CanActivate;
            }
        }

        /// <summary>
        /// Check if Installation Set can be deactivated
        /// </summary>
        public bool CanDeactivate
        {
            get
            {
                return this.installationSet.CanUserDeactivate;
            }
        }

        /// <summary>
        /// Check if Installation Set is active
        /// </summary>
        public bool IsActive
        {
            get
            {
                return this.isActive;
            }
            set
            {
                // "Active" is raised as well because the bound text depends on this state.
                this.isActive = value;
                this.OnPropertyChanged("IsActive");
                this.OnPropertyChanged("Active");
            }
        }

        /// <summary>
        /// Installation Set Category (to concatenate multiple Installation Sets)
        /// </summary>
        public string CategoryDisplayName
        {
            get
            {
                return this.TypeToDisplayName();
            }
        }

        /// <summary>
        /// Genearte Display Name for Category
        /// </summary>
        /// <returns></returns>
        private string TypeToDisplayName()
        {
            // Several kinds share one category name so their sets are grouped under one heading.
            // Unlisted kinds fall back to "torneTec General".
            switch (this.installationSet.Type)
            {
                case InstallationSetKind.DEV:
                    return "torneTec Development";
                case InstallationSetKind.APP:
                    return "torneTec Application";
                case InstallationSetKind.Classic:
                    return "torneTec Release";
                case InstallationSetKind.RtAppPlt:
                    return "RCP & HIL";
                case InstallationSetKind.Tl:
                    return "TargetLink";
                case InstallationSetKind.Moc:
                    return "Model Compare";
                case InstallationSetKind.Systemdesk:
                    return "SystemDesk";
                case InstallationSetKind.TlBlockset:
                    return "TargetLink Blockset Standalone";
                case InstallationSetKind.ControlDeskNext:
                    return "ControlDesk Next Generation";
                case InstallationSetKind.RealTimeTesting:
                    return "Real-Time Testing";
                case InstallationSetKind.CommonPlatformElements:
                    return "torneTec Common";
                case InstallationSetKind.VEOSSimulationKit:
                case InstallationSetKind.VEOSEditor:
                    return "VEOS";
                case InstallationSetKind.AutomationDesk:
                case InstallationSetKind.Autbox:
                    return "AutomationDesk";
                case InstallationSetKind.TornetecPythonExtensions:
                    return "torneTec Python Extensions";
                case InstallationSetKind.AdApi:
                    return "torneTec HIL API .NET";
                case InstallationSetKind.Synect:
                    return "SYNECT";
                case InstallationSetKind.CommonAddOnProducts:
                    return "torneTec Common";
                case InstallationSetKind.Calibration:
                    return "torneTec Common";
                default:
                    return "torneTec General";  // fallback for other types of installations
            }
        }

        /// <summary>
        /// Check if Installation Set can be removed
        /// </summary>
        public bool IsRemoveEnabled
        {
            get
            {
                return this.isRemoveEnabled;
            }
            set
            {
                this.isRemoveEnabled = value;
                this.OnPropertyChanged("IsRemoveEnabled");
            }
        }

        /// <summary>
        /// Check if Installation Set can be restored to factory settings
        /// </summary>
        public bool IsResetToFactoryDefaultsEnabled
        {
            get
            {
                return this.isResetToFactoryDefaultsEnabled;
            }
            set
            {
                this.isResetToFactoryDefaultsEnabled = value;
                this.OnPropertyChanged("IsResetToFactoryDefaultsEnabled");
            }

        }

        /// <summary>
        /// Check if Installation Set can be activated
        /// </summary>
        public bool IsActivateEnabled
        {
            get
            {
                return this.isActivateEnabled;
            }
            set
            {
                this.isActivateEnabled = value;
                this.OnPropertyChanged("IsActivateEnabled");
            }
        }

        /// <summary>
        /// Check if Installation Set can be deactivated
        /// </summary>
        public bool IsDeactivateEnabled
        {
            get
            {
                return this.isDeactivateEnabled;
            }
            set
            {
                this.isDeactivateEnabled = value;
                this.OnPropertyChanged("IsDeactivateEnabled");
            }
        }

        /// <summary>
        /// Set Information for Installation Sets for the GUI
        /// </summary>
        /// <param name="isRemoveEnabled">Flag that is set in case Installation Set can be removed</param>
        /// <param name="isResetToFactoryDefaultsEnabled">Flag that is set in case Installation Set can be restored</param>
        /// <param name="isActivateEnabled">Flag that is set in case Installation Set can be activated</param>
        /// <param name="isDeactivateEnabled">Flag that is set in case Installation Set can be deactivated</param>
        internal void SetButtonState(bool isRemoveEnabled, bool isResetToFactoryDefaultsEnabled, bool isActivateEnabled, bool isDeactivateEnabled)
        {
            this.IsRemoveEnabled = isRemoveEnabled;
            this.IsDeactivateEnabled = isDeactivateEnabled;
            this.IsActivateEnabled = isActivateEnabled;
            this.IsResetToFactoryDefaultsEnabled = isResetToFactoryDefaultsEnabled;
        }

        /// <summary>
        /// Check if Installation Set is active
        /// </summary>
        public string Active
        {
            get
            {
                // The text is recomputed on every read, so it follows reboot state and the active
                // Classic set. Each read of a Tl or Moc row can query MATLAB again.
                this.active = this.ActiveToText();

                return this.active;
            }
        }

        /// <summary>
        /// Check if Installation Set is 32 or 64 Bit
        /// </summary>
        public string Platform
        {
            get
            {
                switch (this.installationSet.PlatformType)
                {
                    case torneTec.SessionManagerInterfaces.Enums.PlatformType.Platform32Bit:
                        return "32 Bit";
                    case torneTec.SessionManagerInterfaces.Enums.PlatformType.Platform64Bit:
                        return "64 Bit";
                    default:
                        return "--";
                }
            }
        }

        /// <summary>
        /// TL and MOC installation sets inform users about the matlab install they are associated with.
        /// This is limited to TL and MOC, because BlockSet and Systemdesk overlay with Classic
        /// </summary>
        /// <returns>Yes if single type is active</returns>
        private string ActiveToText()
        {
            // For Tl, Moc and TlBlockset this never checks a pending reboot.
            switch (this.installationSet.Type)
            {
                case InstallationSetKind.Tl:
                case InstallationSetKind.Moc:
                case InstallationSetKind.TlBlockset:
                    return this.ActiveToTextForTlAndMoc();
                default:
                    if (PreconditionValidator.Instance.IsSystemRebootRequired)
                    {
                        return "information not available: system reboot is pending.";
                    }

                    if (!this.installationSet.IsActive)
                    {
                        return "no";
                    }
                    else
                    {
                        return "yes";
                    }
            }
        }

        /// <summary>
        /// Checks if TL or MOC is active and informs user about the classic installation set they are associated with.
        /// Not an easy task.
        /// </summary>
        /// <returns></returns>
        private string ActiveToTextForTlAndMoc()
        {
            if (!this.installationSet.IsActive)
            {
                return "no";
            }

            // This is the fallback for an active set when no active Classic set exists, no MATLAB
            // is found or the query throws.
            string val = "yes";

            torneTec.SessionManagerInterfaces.IInstallationSet matchingClassic = null;
            if (this.IsTornetecClassicActive(out matchingClassic))
            {
                string classicDir = matchingClassic.RootDirectory;

                MatlabIntegrationManager matlabIntegration = new MatlabIntegrationManager();
                IMatlabQuery query = matlabIntegration.CreateMatlabQuery();

                try
                {
                    string matlabDir;
                    // A reported MATLAB directory is used only if the query succeeds and the path
                    // is not blank. A MATLAB release note is added only if the installation then
                    // verifies.
                    if (query.GetMatlabInstallationForClassicTornetecInstallation(classicDir, out matlabDir) && !string.IsNullOrWhiteSpace(matlabDir))
                    {
                        IInstallService matlabInstallService = matlabIntegration.CreateInstallService(matlabDir);
                        if (matlabInstallService.VerifyMatlabInstallation())
                        {
                            return string.Format("yes (Note: MATLAB {0} is associated with {1})", matlabInstallService.MatlabRelease, matchingClassic.DisplayName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Do not fail because of this problem, but log it
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create user information regarding active TL / MOC.", ex, true);
                }
            }

            return val;
        }

        /// <summary>
        /// Returns the first active Classic set in SessionManager order; later active Classic sets
        /// are ignored.
        /// </summary>
        private bool IsTornetecClassicActive(out torneTec.SessionManagerInterfaces.IInstallationSet installationSet)
        {
            installationSet = null;
            foreach (var iset in ApplicationState.Instance.SessionManager.InstallationSets)
            {
                if (iset.Type == InstallationSetKind.Classic && iset.IsActive)
                {
                    installationSet = iset;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if Installation Set can be restored to factory settings
        /// </summary>
        public bool CanRestoreToFactorySettings
        {
            get
            {
                return this.installationSet.CanRestoreToFactorySettings;
            }
        }
        
        /// <summary>
        /// Check if Installation Set is removeable
        /// </summary>
        public bool CanRemove
        {
            get
            {
                return this.installationSet.CanRemove;
            }
        }

        /// <summary>
        /// Remove Installation Set
        /// </summary>
        public void Remove()
        {
            this.installationSet.Remove();
        }

        /// <summary>
        /// Property changed event
        /// </summary>
        /// <param name="property">Changed property</param>
        public void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Gets the products of the <see cref="InstallationSet"/>.
        /// </summary>
        public IEnumerable<torneTec.SessionManagerInterfaces.IProduct> Products
        {
            get
            {
                return this.installationSet.Products;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the installation set depends on MATLAB.
        /// </summary>
        public bool DependsOnMatlab
        {
            get
            {
                // Computed once and cached, so later changes to Products are not picked up.
                if (!this.dependsOnMatlab.HasValue)
                {
                    this.dependsOnMatlab = this.ContainsMatlabDependentProducts();
                }

                return this.dependsOnMatlab.Value;
            }
        }

        private bool ContainsMatlabDependentProducts()
        {
            return this.InstallationSet.Products.Any(p => p.DependsOnMatlab);
        }

        /// <summary>
        /// Gets a value indicating whether the annotation is enabled.
        /// </summary>
        public bool IsAnnotationEnabled
        {
            get { return !this.IsAnnotationReadOnly; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the annotation is read-only.
        /// </summary>
        public bool IsAnnotationReadOnly
        {
            get { return this.isAnnotationReadOnly; }
            set
            {
                if (this.isAnnotationReadOnly != value)
                {
                    this.isAnnotationReadOnly = value;
                    this.OnPropertyChanged("IsAnnotationReadOnly");
                    this.OnPropertyChanged("IsAnnotationEnabled");
                }
            }
        }
    }
}
