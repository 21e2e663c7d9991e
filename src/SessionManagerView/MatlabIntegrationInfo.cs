/*
 * Pairs one Matlab installation path with an installation set so a view can bind to it: it shows
 * the Matlab root and release, and it lets the user switch integration on or off through
 * IsChecked. The constructor takes the query, integration data and an install service for that
 * path from the MatlabIntegrationManager. IsChecked reads the current state from the integration
 * data every time; writing it adds or clears the integration, saves the change and resets the
 * cached IsPreferred value. Changes are announced through PropertyChanged so bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using torneTec.Common.Matlab;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// This class implements a Matlab information for the installation view.
    /// </summary>
    public class MatlabIntegrationInfo : INotifyPropertyChanged
    {
        #region Members
        /// <summary>
        /// Backing field of IsMatlabInstallationConnectable, despite its name.
        /// </summary>
        private bool isCheckBoxEnabled;
        /// <summary>
        /// Null means not computed yet. IsPreferred computes it lazily on first read and caches the
        /// result; toggling the integration clears it.
        /// </summary>
        private bool? isPreferred = null;
        /// <summary>
        /// Holds the value last computed by the IsChecked getter. While it is still null, the
        /// setter always applies the new value.
        /// </summary>
        private bool? isChecked = null;
        private readonly MatlabIntegrationManager matlabIntegrationManager;
        #endregion

        /// <summary>
        /// Constructor matlab  information item.
        /// </summary>
        /// <param name="matlabPath">Matlab path.</param>
        /// <param name="installationSet">Installation set.</param>
        /// <param name="matlabIntegrationManager">Matlab integration manager.</param>
        public MatlabIntegrationInfo(string matlabPath, InstallationSetInfo installationSet, MatlabIntegrationManager matlabIntegrationManager)
        {
            this.InstallationSet = installationSet;
            this.matlabIntegrationManager = matlabIntegrationManager;
            this.MatlabQuery = this.matlabIntegrationManager.CreateMatlabQuery();
            this.MatlabIntegration = this.matlabIntegrationManager.MatlabIntegrationInfo;
            // The install service is bound to the given Matlab path; MatlabRootDirectory, Release
            // and all integration calls go through it.
            this.InstallService = this.matlabIntegrationManager.CreateInstallService(matlabPath);
        }

        #region Properties
        /// <summary>
        /// Installation set information.
        /// </summary>
        internal InstallationSetInfo InstallationSet { get; private set; }

        /// <summary>
        /// Matlab integration information.
        /// </summary>
        internal IMatlabIntegrationInfo MatlabIntegration { get; private set; }

        /// <summary>
        /// Matlab install service.
        /// </summary>
        internal IInstallService InstallService { get; private set; }

        /// <summary>
        /// Used by IsChecked for classic installation sets and by the supported-version check.
        /// </summary>
        internal IMatlabQuery MatlabQuery { get; private set; }

        /// <summary>
        /// Returns true if IsCheckBoxEnabled; otherwise returns false.
        /// </summary>
        public bool IsMatlabInstallationConnectable
        {
            get
            {
                return this.isCheckBoxEnabled;
            }
            set
            {
                this.isCheckBoxEnabled = value;
                // Raises the change on every set, even when the value is unchanged.
                this.OnPropertyChanged("IsMatlabInstallationConnectable");
            }
        }

        /// <summary>
        /// Returns true for the case the installation set is an Real-Time or a HIL installation set with version 7.2 or less.
        /// </summary>
        private bool IsRCPAndHILLess72
        {
            get
            {
                return this.InstallationSet.IsRCPAndHILLess72;
            }
        }

        /// <summary>
        /// Returns true if this installation set has a Matlab installation set with preferred level greater than zero;
        /// otherwise false.
        /// </summary>
        public bool HasPreferredMatlab
        {
            get
            {
                return this.InstallationSet.HasPreferredMatlab;
            }
        }

        /// <summary>
        /// Returns true if the specified installation set has the preferred installation set of all Matlab installation sets integrated; 
        /// otherwise false is returned.
        /// </summary>
        public bool IsPreferred
        {
            get
            {
                if (!this.isPreferred.HasValue)
                {
                    // A new handler is created only on the first read or after SetIsChecked resets
                    // the cache. Later reads return the cached result.
                    var preferredMatlabHandler = new PreferredMatlabHandler(this.matlabIntegrationManager);
                    this.isPreferred = preferredMatlabHandler.IsPreferredMatlabInstallation(this.InstallationSet, this.InstallService);
                }

                return this.isPreferred.Value;
            }
            set
            {
                // Stores the value and notifies only when it differs from the cached one or
                // nothing is cached yet.
                if (value != this.isPreferred || !this.isPreferred.HasValue)
                {
                    this.isPreferred = value;
                    this.OnPropertyChanged("IsPreferred");
                }
            }
        }

        /// <summary>
        /// Returns true for the case the current Matlab is integrated for the selected installation set; otherwise false.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                // Recomputed on every read, so it follows changes made outside this object. The
                // result is also stored in isChecked so the setter can compare against it.
                if (IsRCPAndHILLess72)
                {
                    string matlabPath;
                    bool matlabInstallationAvailable = MatlabQuery.GetMatlabInstallationForClassicTornetecInstallation(this.InstallationSet.RootDirectory, out matlabPath);
                    if (matlabInstallationAvailable)
                    {
                        // For a classic Real-Time or HIL set at 7.2 or below, the box is checked
                        // when the Matlab path linked to that installation matches this Matlab
                        // root, ignoring case.
                        isChecked = string.Equals(matlabPath, InstallService.MatlabRootFullPath, StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        isChecked = false;
                    }
                }
                else
                {
                    // Newer sets ask the integration data whether this set's root directory and
                    // this Matlab root are recorded as integrated.
                    isChecked = this.MatlabIntegration.IsIntegrated(this.InstallationSet.RootDirectory, this.InstallService.MatlabRootFullPath);
                }

                return this.isChecked.Value;
            }
            set
            {
                // If the getter has already run, the toggle is applied only on a real change.
                // Otherwise it is always applied.
                if (isChecked.HasValue)
                {
                    if (this.isChecked.Value != value)
                    {
                        this.SetIsChecked(value);
                    }
                }
                else
                {
                    this.SetIsChecked(value);
                }
            }
        }

        private void SetIsChecked(bool value)
        {
            try
            {
                if (value)
                {
                    // Both branches do the same thing: warn about an unsupported version if
                    // needed, record the integration, then add the hook. Only when the hook is
                    // neither installed nor addable is a message shown and nothing recorded.
                    if (this.InstallService.IsDSMatlabHookInstalled)
                    {
                        this.SwitchToNotOfficiallySupportedMatlab();
                        this.MatlabIntegration.SetIntegrated(
                            this.InstallationSet.RootDirectory,
                            this.InstallService.MatlabRootFullPath);
                        this.InstallService.AddDsMatlabHook();
                    }
                    else if (this.InstallService.CanAddDsMatlabHook) 
                    {
                        this.SwitchToNotOfficiallySupportedMatlab();
                        this.MatlabIntegration.SetIntegrated(
                            this.InstallationSet.RootDirectory,
                            this.InstallService.MatlabRootFullPath);
                        this.InstallService.AddDsMatlabHook();
                    }
                    else 
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_CannotAddDsMatlabHook,
                                                                    Properties.Resources.IM_CaptionInstallationManager,
                                                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                else
                {
                    // Unchecking only removes the recorded integration. The install service's hook
                    // is not touched here.
                    this.MatlabIntegration.ClearIntegrated(this.InstallationSet.RootDirectory, this.InstallService.MatlabRootFullPath);
                }

                // Runs after every branch, including the one that only showed a message. It saves
                // the integration data, clears the cached IsPreferred so its next read is
                // recomputed, and notifies both bindings.
                this.MatlabIntegration.SaveChanges();
                this.isPreferred = null;
                this.OnPropertyChanged("IsChecked");
                this.OnPropertyChanged("IsPreferred");
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, and the change notifications are skipped.
                // The view then learns of the state on its next read of IsChecked.
                MessageHandler.Instance.WriteExceptionToLog("Toggling matlab startup integration failed.", e, true);
            }
        }

        private bool SwitchToNotOfficiallySupportedMatlab()
        {
            var result = true;
            var matlabVersions = (IEnumerable<string>)null;
            
            // The platform type picks the supported version list. For any platform type other than
            // 32 or 64 bit, matlabVersions stays null and the check returns true.
            if(this.InstallationSet.InstallationSet.PlatformType == SessionManagerInterfaces.Enums.PlatformType.PlatformType_32Bit)
            {
                matlabVersions = this.InstallationSet.InstallationSet.SupportedMatlabVersions32Bit;
            }
            
            if(this.InstallationSet.InstallationSet.PlatformType == SessionManagerInterfaces.Enums.PlatformType.PlatformType_64Bit)
            {
                matlabVersions = this.InstallationSet.InstallationSet.SupportedMatlabVersions64Bit;
            }
            if(matlabVersions != null)
            {
                bool isInList = false;
                foreach(var versionInList in matlabVersions)
                {
                    // Versions are compared with MatlabQuery.AreVersionsEqual against the
                    // service's short Matlab version. The first match ends the search.
                    if(this.MatlabQuery.AreVersionsEqual(versionInList, this.InstallService.MatlabVersionShort))
                    {
                        isInList = true;
                        break;
                    }
                }

                if (!isInList)
                {
                    var messageBoxResult = MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.SmView_OfficiallySupported,
                                                                                        Properties.Resources.IM_CaptionInstallationManager,
                                                                                        MessageBoxButton.OK, MessageBoxImage.Asterisk);

                    // A Matlab version missing from the list shows the notice. The method returns
                    // true only if the user confirms with OK.
                    result = (messageBoxResult == MessageBoxResult.OK);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Returns the Matlab root directory.
        /// </summary>
        public string MatlabRootDirectory
        {
            get
            {
                return this.InstallService.MatlabRootFullPath;
            }
        }

        /// <summary>
        /// Returns Matlab release.
        /// </summary>
        public string Release 
        {
            get
            {
                // Returns an empty string when the installation fails verification. Otherwise it
                // returns MatlabRelease followed by " (64 Bit)" or " (32 Bit)", depending on
                // IsNative64Bit.
                if (InstallService.VerifyMatlabInstallation())
                {
                    return this.InstallService.MatlabRelease + " (" + (this.InstallService.IsNative64Bit ? "64 Bit" : "32 Bit") +")";
                }
                return string.Empty;
            }       
        }

        /// <summary>
        /// Return Matlab as 32 bit or 64 bit version.
        /// </summary>
        public string BitVersion { get; set; }

        #endregion Properties

        #region Property changed
        /// <summary>
        /// The property changed event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The property has changed.
        /// </summary>
        /// <param name="property">The property.</param>
        public void OnPropertyChanged(string property)
        {
            // Raising the event is skipped when nothing is subscribed.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion
    }
}
