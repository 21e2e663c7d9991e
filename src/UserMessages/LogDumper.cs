/*
 * Builds one log entry from a header with the product name, version and application state, then
 * one line per installation set, each followed by one indented line per license file. The whole
 * text goes to the log as a single note, not as an error.
 */
using System.Text;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.UserMessages
{
    /// <summary>
    /// Writes the program's state and the session manager's installation sets into the log.
    /// </summary>
    internal class LogDumper
    {
        private readonly ISessionManager sessionManager;

        internal LogDumper(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        internal void WriteToLogFile()
        {
            ApplicationState state = ApplicationState.Instance;
            StringBuilder text = new StringBuilder();
            text.AppendFormat("{0} {1} in '{2}'; start view: {3}; verbose: {4}; action trace: {5}; single instance: {6}",
                Resources.ProductName, Resources.IM_TornetecProductVersion, state.AppDirBin, state.AppStartupView, state.Verbose, state.ActionTrace, state.IsSingletonApp);
            foreach (IInstallationSet installationSet in this.sessionManager.InstallationSets)
            {
                // The line break goes before each set, so the text has no trailing newline;
                // WriteToLog adds its own.
                text.AppendLine();
                // The version appears as major.minor; for example, MajorVersion 7 and MinorVersion
                // 2 give "7.2", shown beside the separate Version value.
                text.AppendFormat("Installation set '{0}': {1} {2} {3}, version {4}, build {5}, active: {6}, root '{7}'",
                    installationSet.DisplayName, installationSet.Type, installationSet.PlatformType, installationSet.Version, installationSet.MajorVersion + "." + installationSet.MinorVersion,
                    installationSet.BuildGuid, installationSet.IsActive, installationSet.RootDirectory);
                foreach (string licenseFile in installationSet.LicenseFilePaths)
                {
                    text.AppendLine().Append("    License file: ").Append(licenseFile);
                }
            }
            MessageHandler.Instance.WriteToLog(text.ToString(), false);
        }
    }
}
