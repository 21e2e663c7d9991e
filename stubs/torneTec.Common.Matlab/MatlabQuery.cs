// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: MATLAB version strings and the MATLAB of a classic torneTec
// installation, which names it on the first line of MatlabRoot.txt in its root folder.
namespace torneTec.Common.Matlab
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Compares version strings such as "7.5" or "9.5.0.944444" part by part; a missing part counts
    /// as 0. A comparison with an invalid version is false.
    /// </summary>
    internal class MatlabQuery : IMatlabQuery
    {
        public bool IsValidVersion(string version) => IsValid(version);

        public bool IsSourceVersionGreaterDestinationVersion(string sourceVersion, string destinationVersion) => Compare(sourceVersion, destinationVersion) > 0;

        public bool AreVersionsEqual(string version1, string version2) => Compare(version1, version2) == 0;

        public bool GetMatlabInstallationForClassicTornetecInstallation(string classicRoot, out string matlabRoot)
        {
            string file = Path.Combine(classicRoot, "MatlabRoot.txt");
            matlabRoot = File.Exists(file) ? File.ReadLines(file).FirstOrDefault()?.Trim() : null;
            return !string.IsNullOrEmpty(matlabRoot);
        }

        internal static bool IsValid(string version) => version != null && Regex.IsMatch(version, @"^\d{1,9}(\.\d{1,9})*$");

        private static int? Compare(string version1, string version2)
        {
            if (!IsValid(version1) || !IsValid(version2))
            {
                return null;
            }

            int[] parts1 = version1.Split('.').Select(int.Parse).ToArray();
            int[] parts2 = version2.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                int result = (i < parts1.Length ? parts1[i] : 0).CompareTo(i < parts2.Length ? parts2[i] : 0);
                if (result != 0)
                {
                    return result;
                }
            }

            return 0;
        }
    }
}
