// Stand-in for the torneTec Session Manager server, a component of the product that is not part
// of this repository.
namespace torneTec.SessionManager
{
    using System;
    using System.Collections.Generic;
    using torneTec.SessionManagerInterfaces;

    /// <summary>
    /// The session manager server.
    /// </summary>
    public class InstallationSetServer : ISessionManager
    {
        public IEnumerable<IInstallationSet> InstallationSets => throw new NotImplementedException();

        public IEnumerable<IDongle> Dongles => throw new NotImplementedException();

        public bool ReadingDongleInfoFailed => throw new NotImplementedException();

        public void Initialize() => throw new NotImplementedException();

        public void RefreshDongleInformation() => throw new NotImplementedException();

        public void RefreshLicenseInformation() => throw new NotImplementedException();
    }
}
