// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.Common.Matlab
{
    using System;

    /// <summary>
    /// Creates the services of the MATLAB library.
    /// </summary>
    public class InstallServiceProvider
    {
        public IInstallService CreateInstallService(string matlabRoot) => throw new NotImplementedException();

        public IMatlabQuery CreateMatlabQuery() => throw new NotImplementedException();

        public IMatlabIntegrationInfo CreateMatlabIntegrationInfo() => throw new NotImplementedException();
    }
}
