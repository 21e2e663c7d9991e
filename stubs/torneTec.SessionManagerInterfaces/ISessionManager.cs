// Stand-in for the interface assembly of the torneTec Session Manager, a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// The session manager: the installed installation sets and the connected dongles.
    /// </summary>
    public interface ISessionManager
    {
        IEnumerable<IInstallationSet> InstallationSets { get; }

        IEnumerable<IDongle> Dongles { get; }

        /// <summary>
        /// True when the last refresh of the dongle information failed.
        /// </summary>
        bool ReadingDongleInfoFailed { get; }

        void Initialize();

        void RefreshDongleInformation();

        void RefreshLicenseInformation();
    }
}
