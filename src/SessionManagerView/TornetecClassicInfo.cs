/*
 * View model for one installation set in a list that controls integration with an installation of
 * the ClassicInstallationSet kind. It exposes the set's name and root folder, a checked state for
 * binding and whether the checkbox may be changed. The constructor chooses an integrator from the
 * kind of the current installation set. Initialize copies the integrator's current state into
 * IsChecked, and Integrate or Disintegrate carry out a change. IsChecked raises PropertyChanged so
 * a bound view updates.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System;
    using System.ComponentModel;
    using torneTec.Common.Matlab;
    using torneTec.SessionManagerGUI.Utils;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Enums;

    public class TornetecClassicInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Chosen once in the constructor and never null afterwards, because every other case
        /// throws there.
        /// </summary>
        private ITornetecClassicIntegrator integrator;
        private bool isChecked;

        internal TornetecClassicInfo(IInstallationSet installationSet, InstallationSetInfo currentInstSet)
        {
            this.InstallationSet = installationSet;

            // The Automation and TargetLink kinds share the Tl integrator, the Moc kind gets the
            // Moc integrator, and any other kind throws ArgumentException.
            if (currentInstSet.Type == InstallationSetKind.AutomationInstallationSet || currentInstSet.Type == InstallationSetKind.TargetLinkInstallationSet)
            {
                this.integrator = new TlTornetecClassicIntegrator(installationSet, currentInstSet);
            }
            else
            {
                if (currentInstSet.Type == InstallationSetKind.MocInstallationSet)
                {
                    this.integrator = new MocTornetecClassicIntegrator(installationSet, currentInstSet);
                }
                else
                {
                    throw new ArgumentException("Internal: invalid installation set type for tornetec classic integration", "currentInstSet");
                }
            }
        }

        internal void Initialize()
        {
            // Call this after construction; until then IsChecked is false. Setting it through the
            // property also raises PropertyChanged.
            this.IsChecked = this.integrator.IsIntegrated();
        }

        internal void Integrate()
        {
            this.integrator.Integrate();
        }

        internal void Disintegrate()
        {
            this.integrator.Disintegrate();
        }

        internal IInstallationSet InstallationSet { get; private set; }

        public string DisplayName
        {
            get
            {
                return this.InstallationSet.DisplayName;
            }
        }

        public string RootDirectory
        {
            get
            {
                return this.InstallationSet.RootDirectory;
            }
        }

        public bool IsCheckBoxEnabled
        {
            get
            {
                // Both conditions must hold. They are evaluated on every read, so each read
                // creates a new MatlabIntegrationManager and queries the MATLAB installation
                // again.
                bool isEnabled = this.integrator.CanModifyTornetecClassicAccordingly();
                isEnabled &= this.IsAssociatedMatlabVersionLessR2007b();
                return isEnabled;
            }
        }

        /// <summary>
        /// Returns true only for a ClassicInstallationSet whose associated MATLAB installation is
        /// found, verifies and has a valid version below 7.5. For example, 7.4 is neither greater
        /// than nor equal to 7.5 and gives true, while 7.5 gives false. Every failed step or
        /// exception gives false.
        /// </summary>
        private bool IsAssociatedMatlabVersionLessR2007b()
        {
            var result = false;
            var matlabIntegrationManager = new MatlabIntegrationManager();
            var matlabQuery = matlabIntegrationManager.CreateMatlabQuery();

            if (this.InstallationSet.Type == InstallationSetKind.ClassicInstallationSet)
            {
                try
                {
                    string matlabRootPath;
                    if (matlabQuery.GetMatlabInstallationForClassicTornetecInstallation(this.InstallationSet.RootDirectory, out matlabRootPath))
                    {
                        var matlabIntallService = matlabIntegrationManager.CreateInstallService(matlabRootPath);
                        if (matlabIntallService.VerifyMatlabInstallation())
                        {
                            var matlabVersionShort = matlabIntallService.MatlabVersionShort;
                            if (matlabQuery.IsValidVersion(matlabVersionShort))
                            {
                                const string matlabVersionToCompare = "7.5";
                                if (!matlabQuery.IsSourceVersionGreaterDestinationVersion(matlabVersionShort, matlabVersionToCompare)
                                    && !matlabQuery.AreVersionsEqual(matlabVersionShort, matlabVersionToCompare))
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                // PropertyChanged is raised even when the value does not change.
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public string UserMessage { get; internal set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
