// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.Common.Matlab
{
    /// <summary>
    /// One MATLAB installation, given by its root folder, and the torneTec MATLAB hook in it.
    /// </summary>
    public interface IInstallService
    {
        string MatlabRootFullPath { get; }

        /// <summary>
        /// The release, for example "R2018b".
        /// </summary>
        string MatlabRelease { get; }

        /// <summary>
        /// The version with major and minor number only, for example "9.5".
        /// </summary>
        string MatlabVersionShort { get; }

        /// <summary>
        /// The full version, for example "9.5.0.944444".
        /// </summary>
        string MatlabVersionNormal { get; }

        bool IsNative64Bit { get; }

        bool IsLocalInstallation { get; }

        /// <summary>
        /// Why the last verification failed; empty when it succeeded.
        /// </summary>
        string InvalidMatlabInstallationReason { get; }

        bool IsDSMatlabHookInstalled { get; }

        bool CanAddDsMatlabHook { get; }

        bool CanRemoveDsMatlabHook { get; }

        bool VerifyMatlabInstallation();

        void AddDsMatlabHook();

        void RemoveDsMatlabHook();
    }
}
