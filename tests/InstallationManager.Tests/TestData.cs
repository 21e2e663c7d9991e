using System;
using System.IO;
using System.Xml.Linq;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerInterfaces;

namespace InstallationManager.Tests
{
    /// <summary>
    /// Folders and installation sets made for a test.
    /// </summary>
    internal static class TestData
    {
        internal static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("installationmanager").FullName;
        }

        /// <summary>
        /// Starts the session manager server as the program does, over a data file in the folder
        /// holding the given installation sets and dongles, and hands it to the program.
        /// </summary>
        internal static ISessionManager StartSessionManager(string folder, params object[] content)
        {
            string dataFile = Path.Combine(folder, "InstallationSets.xml");
            new XDocument(new XElement("SessionManager", content)).Save(dataFile);
            Environment.SetEnvironmentVariable("TORNETEC_INSTALLATION_SETS", dataFile);
            InstallationSetServer server = new InstallationSetServer();
            server.Initialize();
            ApplicationState.Instance.SessionManager = server;
            return server;
        }

        internal static XElement InstallationSet(string displayName, string rootDirectory, string type, params object[] content)
        {
            return new XElement("InstallationSet",
                new XAttribute("DisplayName", displayName),
                new XAttribute("RootDirectory", rootDirectory),
                new XAttribute("Type", type),
                new XAttribute("BuildGuid", Guid.NewGuid()),
                content);
        }
    }
}
