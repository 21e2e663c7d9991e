// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.Common.Matlab
{
    /// <summary>
    /// Creates the services of the MATLAB library.
    /// </summary>
    public class InstallServiceProvider
    {
        public IInstallService CreateInstallService(string matlabRoot) => new InstallService(matlabRoot);

        public IMatlabQuery CreateMatlabQuery() => new MatlabQuery();

        public IMatlabIntegrationInfo CreateMatlabIntegrationInfo() => new MatlabIntegrationStore();
    }
}
