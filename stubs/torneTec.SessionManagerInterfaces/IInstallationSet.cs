// Stand-in for the interface assembly of the torneTec Session Manager, a component of the product
// that is not part of this repository: the members the Installation Manager calls.
namespace torneTec.SessionManagerInterfaces
{
    using System;
    using System.Collections.Generic;
    using torneTec.SessionManagerInterfaces.Enums;

    /// <summary>
    /// One installed installation set.
    /// </summary>
    public interface IInstallationSet
    {
        string DisplayName { get; }

        string RootDirectory { get; }

        InstallationSetKind Type { get; }

        PlatformType PlatformType { get; }

        string Version { get; }

        int MajorVersion { get; }

        int MinorVersion { get; }

        Guid BuildGuid { get; }

        bool IsActive { get; }

        bool CanActivate { get; }

        bool CanUserDeactivate { get; }

        bool CanRemove { get; }

        bool CanRestoreToFactorySettings { get; }

        IEnumerable<string> LicenseFilePaths { get; }

        IEnumerable<IProduct> Products { get; }

        IEnumerable<string> SupportedMatlabVersions32Bit { get; }

        IEnumerable<string> SupportedMatlabVersions64Bit { get; }

        string LeastSupportedMatlabVersion32Bit { get; }

        string LeastSupportedMatlabVersion64Bit { get; }

        void Activate();

        void Deactivate();

        void RestoreToFactorySettings();

        void Remove();
    }
}
