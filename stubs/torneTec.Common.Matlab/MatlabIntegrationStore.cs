// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab), a component of the product
// that is not part of this repository: the MATLAB integration store, the file
// <common application data>/torneTec/InstallationManager/Data/MatlabIntegrationInfo.xml:
//   <MatlabIntegration>
//     <Matlab Root="..."/>                                 a known MATLAB installation
//     <InstallationSet Root="..." PreferredMatlab="...">   an installation set
//       <Matlab Root="..."/>                               a MATLAB it is integrated with
// No file: nothing stored. Roots compare without regard to case.
namespace torneTec.Common.Matlab
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// The integration store. Changes stay in memory until SaveChanges, which applies them to the
    /// file as it is then, so several instances over the file keep each other's changes.
    /// </summary>
    internal class MatlabIntegrationStore : IMatlabIntegrationInfo
    {
        private const string RootName = "MatlabIntegration";
        private const string MatlabName = "Matlab";
        private const string SetName = "InstallationSet";
        private const string PreferredName = "PreferredMatlab";

        private static readonly string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec", "InstallationManager", "Data", "MatlabIntegrationInfo.xml");

        private readonly List<Action<XElement>> changes = new List<Action<XElement>>();
        private XElement store = new XElement(RootName);
        private MatlabIntegrationErrorCode errorCode;
        private string diagnosticText = string.Empty;

        /// <summary>
        /// Reads the file: an empty file gives ERROR_EMPTY_INFO_FILE, content that is no store
        /// ERROR_NO_INSTALLATION_SET_FOUND, a file that cannot be opened for writing
        /// ERROR_FILE_INFO_ACCESS, any other I/O failure ERROR_FILE_INFO_DEVICE.
        /// </summary>
        public void Initialize()
        {
            this.store = new XElement(RootName);
            this.errorCode = MatlabIntegrationErrorCode.RESULT_OK;
            this.diagnosticText = string.Empty;
            try
            {
                if (File.Exists(StoreFile) && new FileInfo(StoreFile).Length == 0)
                {
                    this.errorCode = MatlabIntegrationErrorCode.ERROR_EMPTY_INFO_FILE;
                    this.diagnosticText = "The file '" + StoreFile + "' is empty.";
                    return;
                }

                this.store = Read();
                this.changes.ForEach(change => change(this.store));
            }
            catch (UnauthorizedAccessException ex)
            {
                this.Fail(MatlabIntegrationErrorCode.ERROR_FILE_INFO_ACCESS, ex);
            }
            catch (IOException ex)
            {
                this.Fail(MatlabIntegrationErrorCode.ERROR_FILE_INFO_DEVICE, ex);
            }
            catch (XmlException ex)
            {
                this.Fail(MatlabIntegrationErrorCode.ERROR_NO_INSTALLATION_SET_FOUND, ex);
            }
        }

        public bool IsProperlyInitialized(out MatlabIntegrationErrorCode errorCode, out string diagnosticText)
        {
            errorCode = this.errorCode;
            diagnosticText = this.diagnosticText;
            return errorCode == MatlabIntegrationErrorCode.RESULT_OK;
        }

        public void SaveChanges()
        {
            XElement current = Read();
            this.changes.ForEach(change => change(current));
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            current.Save(StoreFile);
            this.store = current;
            this.changes.Clear();
        }

        /// <summary>
        /// Forgets everything and deletes the file.
        /// </summary>
        public void Clear()
        {
            this.changes.Clear();
            this.store = new XElement(RootName);
            if (File.Exists(StoreFile))
            {
                File.Delete(StoreFile);
            }
        }

        /// <summary>
        /// The known roots. Architecture flags keep the roots of those architectures (and roots
        /// that do not verify, so that the caller can report them); none given keeps all.
        /// ExistingDSMatlabHook keeps only roots with the torneTec MATLAB hook.
        /// </summary>
        public IList<string> GetMatlabInstallations(MatlabPlatformFilter filter)
        {
            MatlabPlatformFilter architectures = filter & (MatlabPlatformFilter.Architecture32Bit | MatlabPlatformFilter.Architecture64Bit);
            return Roots(this.store).Where(root =>
            {
                InstallService service = new InstallService(root);
                bool passesArchitectureFilter = architectures == 0 || service.InvalidMatlabInstallationReason.Length > 0
                    || architectures.HasFlag(service.IsNative64Bit ? MatlabPlatformFilter.Architecture64Bit : MatlabPlatformFilter.Architecture32Bit);
                return passesArchitectureFilter && (!filter.HasFlag(MatlabPlatformFilter.ExistingDSMatlabHook) || service.IsDSMatlabHookInstalled);
            }).ToList();
        }

        public void AddMatlabInstallation(string matlabRoot)
        {
            this.Change(store => Add(store, matlabRoot));
        }

        /// <summary>
        /// Also ends the integrations with this MATLAB.
        /// </summary>
        public void RemoveMatlabInstallation(string matlabRoot)
        {
            this.Change(store =>
            {
                Find(store, MatlabName, matlabRoot)?.Remove();
                store.Elements(SetName).ToList().ForEach(set => EndIntegration(set, matlabRoot));
            });
        }

        public IList<string> GetAssociatedMatlabInstallations(string installationSetRoot)
        {
            XElement set = Find(this.store, SetName, installationSetRoot);
            return set == null ? new List<string>() : Roots(set);
        }

        public IList<string> GetAssociatedInstallationsSets(string matlabRoot)
        {
            return this.store.Elements(SetName).Where(set => Find(set, MatlabName, matlabRoot) != null).Select(set => (string)set.Attribute("Root")).ToList();
        }

        public bool IsIntegrated(string installationSetRoot, string matlabRoot)
        {
            XElement set = Find(this.store, SetName, installationSetRoot);
            return set != null && Find(set, MatlabName, matlabRoot) != null;
        }

        public void SetIntegrated(string installationSetRoot, string matlabRoot)
        {
            this.Change(store => Add(FindOrAddSet(store, installationSetRoot), matlabRoot));
        }

        /// <summary>
        /// Also ends the preference for this MATLAB.
        /// </summary>
        public void ClearIntegrated(string installationSetRoot, string matlabRoot)
        {
            this.Change(store =>
            {
                XElement set = Find(store, SetName, installationSetRoot);
                if (set != null)
                {
                    EndIntegration(set, matlabRoot);
                }
            });
        }

        public string GetPreferredMatlabInstallation(string installationSetRoot)
        {
            return (string)Find(this.store, SetName, installationSetRoot)?.Attribute(PreferredName) ?? string.Empty;
        }

        public void SetPreferredMatlabInstallation(string installationSetRoot, string matlabRoot)
        {
            this.Change(store => FindOrAddSet(store, installationSetRoot).SetAttributeValue(PreferredName, matlabRoot));
        }

        public bool IsPreferredMatlabInstallation(string installationSetRoot, string matlabRoot)
        {
            return string.Equals(this.GetPreferredMatlabInstallation(installationSetRoot), matlabRoot, StringComparison.OrdinalIgnoreCase);
        }

        private static XElement Read()
        {
            if (!File.Exists(StoreFile))
            {
                return new XElement(RootName);
            }

            using (FileStream stream = new FileStream(StoreFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                XElement root = XElement.Load(stream);
                if (root.Name != RootName)
                {
                    throw new XmlException("The file '" + StoreFile + "' holds no MATLAB integration information.");
                }

                return root;
            }
        }

        private static List<string> Roots(XElement parent)
        {
            return parent.Elements(MatlabName).Select(e => (string)e.Attribute("Root")).ToList();
        }

        private static XElement Find(XElement parent, string name, string root)
        {
            return parent.Elements(name).FirstOrDefault(e => string.Equals((string)e.Attribute("Root"), root, StringComparison.OrdinalIgnoreCase));
        }

        private static void Add(XElement parent, string root)
        {
            if (Find(parent, MatlabName, root) == null)
            {
                parent.Add(new XElement(MatlabName, new XAttribute("Root", root)));
            }
        }

        private static XElement FindOrAddSet(XElement store, string installationSetRoot)
        {
            XElement set = Find(store, SetName, installationSetRoot);
            if (set == null)
            {
                store.Add(set = new XElement(SetName, new XAttribute("Root", installationSetRoot)));
            }

            return set;
        }

        private static void EndIntegration(XElement set, string matlabRoot)
        {
            Find(set, MatlabName, matlabRoot)?.Remove();
            if (string.Equals((string)set.Attribute(PreferredName), matlabRoot, StringComparison.OrdinalIgnoreCase))
            {
                set.SetAttributeValue(PreferredName, null);
            }
        }

        private void Change(Action<XElement> change)
        {
            change(this.store);
            this.changes.Add(change);
        }

        private void Fail(MatlabIntegrationErrorCode code, Exception ex)
        {
            this.errorCode = code;
            this.diagnosticText = ex.Message;
        }
    }
}
