/*
 * Wraps an installation set as a selectable list entry. It adds a settable IsSelected flag and
 * reads the display name and root path straight from the wrapped set, which is fixed at
 * construction.
 */
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using torneTec.SessionManagerInterfaces;

    public class PromoteAndAddInstallationSet
    {
        public PromoteAndAddInstallationSet(IInstallationSet installationSet)
        {
            this.InstallationSet = installationSet;
        }

        public bool IsSelected { get; set; }

        public IInstallationSet InstallationSet { get; private set; }

        public string DisplayName
        {
            get
            {
                return this.InstallationSet.DisplayName;
            }
        }

        public string RootPath
        {
            get
            {
                return this.InstallationSet.RootDirectory;
            }
        }
    }
}
