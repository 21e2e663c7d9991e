// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.Common.Matlab
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Which MATLAB installations to list.
    /// </summary>
    [Flags]
    public enum MatlabPlatformFilter
    {
        Architecture32Bit = 1,
        Architecture64Bit = 2,
        ExistingDSMatlabHook = 4,
    }

    /// <summary>
    /// The result of initializing the integration store.
    /// </summary>
    public enum MatlabIntegrationErrorCode
    {
        RESULT_OK,
        ERROR_EMPTY_INFO_FILE,
        ERROR_NO_INSTALLATION_SET_FOUND,
        ERROR_FILE_INFO_DEVICE,
        ERROR_FILE_INFO_ACCESS,
    }

    /// <summary>
    /// The MATLAB integration store: the known MATLAB installations, the MATLAB installations each
    /// installation set is integrated with, and the preferred MATLAB of each set.
    /// </summary>
    public interface IMatlabIntegrationInfo
    {
        void Initialize();

        bool IsProperlyInitialized(out MatlabIntegrationErrorCode errorCode, out string diagnosticText);

        void SaveChanges();

        void Clear();

        IList<string> GetMatlabInstallations(MatlabPlatformFilter filter);

        void AddMatlabInstallation(string matlabRoot);

        void RemoveMatlabInstallation(string matlabRoot);

        IList<string> GetAssociatedMatlabInstallations(string installationSetRoot);

        IList<string> GetAssociatedInstallationsSets(string matlabRoot);

        bool IsIntegrated(string installationSetRoot, string matlabRoot);

        void SetIntegrated(string installationSetRoot, string matlabRoot);

        void ClearIntegrated(string installationSetRoot, string matlabRoot);

        string GetPreferredMatlabInstallation(string installationSetRoot);

        void SetPreferredMatlabInstallation(string installationSetRoot, string matlabRoot);

        bool IsPreferredMatlabInstallation(string installationSetRoot, string matlabRoot);
    }
}
