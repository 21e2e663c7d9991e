// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: one MATLAB installation. A folder is a MATLAB root when it
// holds VersionInfo.xml with <version> and <release> (as every MATLAB root does) and bin/win64
// (64-bit MATLAB) or bin/win32 (32-bit). The torneTec MATLAB hook is the file
// toolbox/local/dsMatlabHook.m, a folder on MATLAB's search path.
namespace torneTec.Common.Matlab
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// A MATLAB installation given by its root folder. It is verified when created.
    /// </summary>
    internal class InstallService : IInstallService
    {
        public InstallService(string matlabRoot)
        {
            this.MatlabRootFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(matlabRoot));
            this.VerifyMatlabInstallation();
        }

        public string MatlabRootFullPath { get; private set; }

        public string MatlabRelease { get; private set; }

        public string MatlabVersionShort => this.MatlabVersionNormal == null ? null : string.Join(".", this.MatlabVersionNormal.Split('.').Take(2));

        public string MatlabVersionNormal { get; private set; }

        public bool IsNative64Bit { get; private set; }

        /// <summary>
        /// False for a network (UNC) path.
        /// </summary>
        public bool IsLocalInstallation => !new Uri(this.MatlabRootFullPath).IsUnc;

        public string InvalidMatlabInstallationReason { get; private set; }

        public bool IsDSMatlabHookInstalled => File.Exists(this.HookFile);

        public bool CanAddDsMatlabHook => !this.IsDSMatlabHookInstalled && IsWritable(Path.GetDirectoryName(this.HookFile));

        public bool CanRemoveDsMatlabHook => this.IsDSMatlabHookInstalled && IsWritable(Path.GetDirectoryName(this.HookFile));

        private string HookFile => Path.Combine(this.MatlabRootFullPath, "toolbox", "local", "dsMatlabHook.m");

        public bool VerifyMatlabInstallation()
        {
            this.InvalidMatlabInstallationReason = this.Read();
            return this.InvalidMatlabInstallationReason.Length == 0;
        }

        public void AddDsMatlabHook()
        {
            File.WriteAllText(this.HookFile, "% torneTec MATLAB hook: connects MATLAB with the torneTec products.\n");
        }

        public void RemoveDsMatlabHook()
        {
            File.Delete(this.HookFile);
        }

        /// <summary>
        /// Reads version, release and bitness; returns why the folder is no MATLAB root, or "".
        /// </summary>
        private string Read()
        {
            this.MatlabVersionNormal = this.MatlabRelease = null;
            string versionInfo = Path.Combine(this.MatlabRootFullPath, "VersionInfo.xml");
            if (!File.Exists(versionInfo))
            {
                return "The file '" + versionInfo + "' is missing.";
            }

            try
            {
                XElement root = XDocument.Load(versionInfo).Root;
                this.MatlabVersionNormal = ((string)root.Element("version"))?.Trim();
                this.MatlabRelease = ((string)root.Element("release"))?.Trim();
            }
            catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return "The file '" + versionInfo + "' cannot be read: " + ex.Message;
            }

            if (!MatlabQuery.IsValid(this.MatlabVersionNormal) || string.IsNullOrEmpty(this.MatlabRelease))
            {
                return "The file '" + versionInfo + "' names no valid <version> and <release>.";
            }

            this.IsNative64Bit = Directory.Exists(Path.Combine(this.MatlabRootFullPath, "bin", "win64"));
            if (!this.IsNative64Bit && !Directory.Exists(Path.Combine(this.MatlabRootFullPath, "bin", "win32")))
            {
                return "The folder has neither bin/win64 nor bin/win32.";
            }

            return string.Empty;
        }

        private static bool IsWritable(string folder)
        {
            try
            {
                using (File.Create(Path.Combine(folder, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
