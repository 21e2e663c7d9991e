// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.Common.Matlab
{
    /// <summary>
    /// Compares MATLAB version strings and finds the MATLAB of a classic torneTec installation.
    /// </summary>
    public interface IMatlabQuery
    {
        bool IsValidVersion(string version);

        bool IsSourceVersionGreaterDestinationVersion(string sourceVersion, string destinationVersion);

        bool AreVersionsEqual(string version1, string version2);

        bool GetMatlabInstallationForClassicTornetecInstallation(string classicRoot, out string matlabRoot);
    }
}
