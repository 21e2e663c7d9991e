/*
 * Presents one MATLAB installation to a bound view by reading its details from an IInstallService
 * each time a property is read. Most getters first call VerifyMatlabInstallation and show a
 * placeholder text when the installation is not valid. ActionText and IntegrationStatus keep a
 * computed text in a field until it is assigned. Their setters, like those of IsActionEnabled and
 * IntegrationStatusMessage, raise PropertyChanged so the view refreshes. InitializeUIState runs
 * all checks together to decide whether the add or remove action is allowed, and builds the
 * explanation shown when it is not.
 */
using System;
using System.ComponentModel;
using torneTec.Common.Matlab;
using System.Text;

using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerGUI.UserMessages;
namespace torneTec.SessionManagerGUI.MatlabInstallationsView
{
    public class MatlabInstallationInfo : INotifyPropertyChanged
    {
        private const string informationNotAvailable = "<information not available>";

        private string actionText;
        private string integrationStatusMessage = string.Empty;
        private string integrationStatus = string.Empty;
        private bool isActionEnabled;

        internal MatlabInstallationInfo(IInstallService installService)
        {
            this.InstallService = installService;
        }

        internal IInstallService InstallService { get; private set; }

        /// <summary>
        /// Any exception from the service becomes the placeholder text; the other getters do not
        /// catch exceptions.
        /// </summary>
        public string MatlabRootDirectory
        {
            get
            {
                try
                {
                    return InstallService.MatlabRootFullPath;
                }
                catch
                {
                    return informationNotAvailable;
                }
            }
        }

        public string Release
        {
            get
            {
                return InstallService.VerifyMatlabInstallation() ?
                InstallService.MatlabRelease : informationNotAvailable;
            }
        }

        public string MatlabVersion
        {
            get
            {
                return InstallService.VerifyMatlabInstallation() ?
                InstallService.MatlabVersionNormal : informationNotAvailable;
            }
        }

        /// <summary>
        /// Example: a valid installation whose IsNative64Bit is false shows "32 Bit", and an
        /// invalid one shows the placeholder whatever its bitness.
        /// </summary>
        public string BitVersion
        {
            get
            {
                return InstallService.VerifyMatlabInstallation()
                    ? (InstallService.IsNative64Bit ? "64 Bit" : "32 Bit")
                    : informationNotAvailable;
            }
        }

        public bool IsActionEnabled
        {
            get
            {
                return isActionEnabled;
            }
            set
            {
                isActionEnabled = value;
                OnPropertyChanged("IsActionEnabled");
            }
        }

        /// <summary>
        /// The text is derived from the hook state once and then kept, so later changes must go
        /// through the setter or SetActionText. When the installation is not valid, the kept text
        /// is cleared to empty, which makes it be derived again once the installation verifies.
        /// </summary>
        public string ActionText
        {
            get
            {
                if (InstallService.VerifyMatlabInstallation())
                {
                    if (string.IsNullOrEmpty(actionText))
                    {
                        actionText = InstallService.IsDSMatlabHookInstalled ? "Remove" : "Add";
                    }
                }
                else
                {
                    actionText = "";
                }

                return actionText;
            }
            set
            {
                actionText = value;
                OnPropertyChanged("ActionText");
            }
        }

        public void SetActionText(bool integrated)
        {
            ActionText = integrated ? "Remove" : "Add";
        }

        public bool LocalInstallation
        {
            get
            {
                return InstallService.VerifyMatlabInstallation() ?
                    InstallService.IsLocalInstallation : false;
            }
        }

        /// <summary>
        /// Computes and keeps the text only while the installation is valid. For an invalid
        /// installation it returns the placeholder without storing it. Assigning an empty string
        /// makes the next read compute the status from the service again.
        /// </summary>
        public string IntegrationStatus
        {
            get
            {
                if (string.IsNullOrEmpty(integrationStatus))
                {
                    if (InstallService.VerifyMatlabInstallation())
                    {
                        if (InstallService.IsDSMatlabHookInstalled)
                        {
                            integrationStatus = "integrated";
                        }
                        else
                        {
                            integrationStatus = "not integrated";
                        }
                    }
                    else
                    {
                        return informationNotAvailable;
                    }
                }

                return integrationStatus;
            }
            set
            {
                integrationStatus = value;
                OnPropertyChanged("IntegrationStatus");
            }
        }

        public void SetIntegrationStatus(bool integrated)
        {
            IntegrationStatus = integrated ? "integrated" : "not integrated";
        }

        public string IntegrationStatusMessage { get=>integrationStatusMessage;
            set
            {
                integrationStatusMessage = value;
                OnPropertyChanged("IntegrationStatusMessage");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached. The name passed must match a property
        /// name for bindings to update.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Returns true only when both version strings are valid and the given version is neither
        /// greater than nor equal to 7.5. Example: "7.4" gives true, while "7.5", "9.1" and a
        /// string the query rejects give false. An exception from the query is logged and also
        /// gives false.
        /// </summary>
        private bool IsMatlabVersionLessRel2007B(string version)
        {
            bool versionLess = false;

            // all versions before 7.5 does not work with MatlabIntegration,
            // since the registry structure has been changed.
            string preMatlabRel2007b = "7.5";
            MatlabIntegrationManager integrationManager = new MatlabIntegrationManager();
            IMatlabQuery matlabQuery = integrationManager.CreateMatlabQuery();
            try
            {
                bool verificationSuccessful = matlabQuery.IsValidVersion(preMatlabRel2007b) && matlabQuery.IsValidVersion(version);
                if (verificationSuccessful && !matlabQuery.IsSourceVersionGreaterDestinationVersion(version, preMatlabRel2007b)
                    && !matlabQuery.AreVersionsEqual(version, preMatlabRel2007b))
                {
                    versionLess = true;
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(String.Format("Invalid MATLAB version strings: '{0}' '{1}'", preMatlabRel2007b, version), ex, false);
            }

            return versionLess;
        }

        /// <summary>
        /// Decides whether the add or remove action is available and collects every reason against
        /// it. The reasons are an invalid installation, a failed integration precondition, a
        /// version before 7.5, or a hook that cannot be removed or added as needed. Reasons
        /// accumulate, so several can be listed under the caption line. Example: a hook that is
        /// installed but cannot be removed disables the action and yields the caption plus that one
        /// reason.
        /// </summary>
        internal void InitializeUIState()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Resources.MlInt_Caption);

            bool actionEnabled = true;
            if (!InstallService.VerifyMatlabInstallation())
            {
                actionEnabled = false;
                string invalidMatlabInstallationReason = InstallService.InvalidMatlabInstallationReason;

                stringBuilder.AppendLine(Resources.MlInt_CorruptedMatlab);
                if (!string.IsNullOrEmpty(invalidMatlabInstallationReason))
                {
                    stringBuilder.AppendLine(invalidMatlabInstallationReason);
                }
            }
            else
            {
                if (!PreconditionValidator.Instance.IsMatlabIntegrationWorkingProperly)
                {
                    actionEnabled = false;
                    stringBuilder.AppendLine(Resources.MlInt_InsufficientAccessRights);
                }

                if (IsMatlabVersionLessRel2007B(InstallService.MatlabVersionShort))
                {
                    actionEnabled = false;
                    stringBuilder.AppendLine(Resources.MlInt_MatlabBefore2007b);
                }

                if (InstallService.IsDSMatlabHookInstalled)
                {
                    if (!InstallService.CanRemoveDsMatlabHook)
                    {
                        actionEnabled = false;
                        stringBuilder.AppendLine(Resources.MlInt_InstalledButNotRemovable);
                    }
                }
                else
                {
                    if (!InstallService.CanAddDsMatlabHook)
                    {
                        actionEnabled = false;
                        stringBuilder.AppendLine(Resources.MlInt_NotInstalledAndNotAddable);
                    }
                }
            }

            IsActionEnabled = actionEnabled;

            // The message is cleared when the action is allowed, so the caption line is never
            // shown on its own.
            if (actionEnabled)
            {
                IntegrationStatusMessage = "";
            }
            else
            {
                IntegrationStatusMessage = stringBuilder.ToString();
            }
        }
    }
}
