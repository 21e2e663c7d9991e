// Stand-in for the torneTec Session Manager server, a component of the product that is not part
// of this repository. It keeps the installation sets and the connected dongles in one XML file:
// the file named by the environment variable TORNETEC_INSTALLATION_SETS, else
// <common application data>/torneTec/SessionManager/InstallationSets.xml (none there: no
// installation sets). The dongles stand in for the hardware and are only listed.
namespace torneTec.SessionManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Enums;

    /// <summary>
    /// The session manager server.
    /// </summary>
    public class InstallationSetServer : ISessionManager
    {
        private readonly List<IInstallationSet> installationSets = new List<IInstallationSet>();
        private readonly List<IDongle> dongles = new List<IDongle>();
        private string dataFile;
        private XDocument document;

        public IEnumerable<IInstallationSet> InstallationSets
        {
            get { return this.installationSets.ToList(); }
        }

        public IEnumerable<IDongle> Dongles
        {
            get { return this.dongles.ToList(); }
        }

        public bool ReadingDongleInfoFailed { get; private set; }

        /// <summary>
        /// Reads the installation sets and the dongles from the data file.
        /// </summary>
        public void Initialize()
        {
            this.dataFile = Environment.GetEnvironmentVariable("TORNETEC_INSTALLATION_SETS");
            if (string.IsNullOrEmpty(this.dataFile))
            {
                this.dataFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec", "SessionManager", "InstallationSets.xml");
            }
            this.document = File.Exists(this.dataFile) ? XDocument.Load(this.dataFile) : new XDocument(new XElement("SessionManager"));
            this.installationSets.Clear();
            foreach (XElement element in this.document.Root.Elements("InstallationSet"))
            {
                this.installationSets.Add(new InstallationSet(this, element));
            }
            this.RefreshDongleInformation();
        }

        public void RefreshDongleInformation()
        {
            this.dongles.Clear();
            try
            {
                XDocument current = File.Exists(this.dataFile) ? XDocument.Load(this.dataFile) : this.document;
                foreach (XElement element in current.Root.Elements("Dongle"))
                {
                    this.dongles.Add(new Dongle((int)element.Attribute("LicenseIdentificationNumber"), (int?)element.Attribute("SerialLow") ?? 0, (int?)element.Attribute("SerialHigh") ?? 0));
                }
                this.ReadingDongleInfoFailed = false;
            }
            catch (Exception)
            {
                this.ReadingDongleInfoFailed = true;
            }
        }

        public void RefreshLicenseInformation()
        {
            this.RefreshDongleInformation();
        }

        private void Save()
        {
            this.document.Save(this.dataFile);
        }

        private class Dongle : IDongle
        {
            public Dongle(int licenseIdentificationNumber, int serialLow, int serialHigh)
            {
                this.LicenseIdentificationNumber = licenseIdentificationNumber;
                this.SerialLow = serialLow;
                this.SerialHigh = serialHigh;
            }

            public int LicenseIdentificationNumber { get; private set; }

            public int SerialLow { get; private set; }

            public int SerialHigh { get; private set; }
        }

        private class Product : IProduct
        {
            public string UniqueName { get; set; }

            public string DisplayName { get; set; }

            public string Version { get; set; }

            public bool DependsOnMatlab { get; set; }
        }

        /// <summary>
        /// An installation set over its element of the data file.
        /// </summary>
        private class InstallationSet : IInstallationSet
        {
            private readonly InstallationSetServer server;
            private readonly XElement element;

            public InstallationSet(InstallationSetServer server, XElement element)
            {
                this.server = server;
                this.element = element;
            }

            public string DisplayName => (string)this.element.Attribute("DisplayName");

            public string RootDirectory => (string)this.element.Attribute("RootDirectory");

            public InstallationSetKind Type => Enum.Parse<InstallationSetKind>((string)this.element.Attribute("Type"));

            public PlatformType PlatformType => Enum.Parse<PlatformType>((string)this.element.Attribute("PlatformType") ?? "x64");

            public string Version => (string)this.element.Attribute("Version") ?? string.Empty;

            public int MajorVersion => this.VersionPart(0);

            public int MinorVersion => this.VersionPart(1);

            public Guid BuildGuid => (Guid)this.element.Attribute("BuildGuid");

            public bool IsActive => this.Flag("IsActive", false);

            public bool CanActivate => !this.IsActive && this.Flag("CanActivate", true);

            public bool CanUserDeactivate => this.IsActive && this.Flag("CanUserDeactivate", true);

            public bool CanRemove => this.Flag("CanRemove", true);

            public bool CanRestoreToFactorySettings => this.Flag("CanRestoreToFactorySettings", true);

            public IEnumerable<string> LicenseFilePaths => this.element.Elements("LicenseFile").Select(e => e.Value).ToList();

            public IEnumerable<IProduct> Products => this.element.Elements("Product").Select(e => (IProduct)new Product
            {
                UniqueName = (string)e.Attribute("UniqueName"),
                DisplayName = (string)e.Attribute("DisplayName"),
                Version = (string)e.Attribute("Version"),
                DependsOnMatlab = (bool?)e.Attribute("DependsOnMatlab") ?? false
            }).ToList();

            public IEnumerable<string> SupportedMatlabVersions32Bit => this.MatlabVersions("SupportedMatlabVersion32Bit");

            public IEnumerable<string> SupportedMatlabVersions64Bit => this.MatlabVersions("SupportedMatlabVersion64Bit");

            public string LeastSupportedMatlabVersion32Bit => (string)this.element.Attribute("LeastSupportedMatlabVersion32Bit") ?? string.Empty;

            public string LeastSupportedMatlabVersion64Bit => (string)this.element.Attribute("LeastSupportedMatlabVersion64Bit") ?? string.Empty;

            /// <summary>
            /// At most one RCP and HIL or classic set is active: activating one deactivates the
            /// others of these kinds.
            /// </summary>
            public void Activate()
            {
                this.Require(this.CanActivate, "activated");
                if (this.IsSingleActiveKind())
                {
                    foreach (InstallationSet other in this.server.installationSets.OfType<InstallationSet>().Where(s => s.IsSingleActiveKind()))
                    {
                        other.element.SetAttributeValue("IsActive", false);
                    }
                }
                this.element.SetAttributeValue("IsActive", true);
                this.server.Save();
            }

            public void Deactivate()
            {
                this.Require(this.CanUserDeactivate, "deactivated");
                this.element.SetAttributeValue("IsActive", false);
                this.server.Save();
            }

            /// <summary>
            /// Gives the set back the attributes of its FactorySettings element.
            /// </summary>
            public void RestoreToFactorySettings()
            {
                this.Require(this.CanRestoreToFactorySettings, "restored to factory settings");
                XElement factorySettings = this.element.Element("FactorySettings");
                if (factorySettings != null)
                {
                    foreach (XAttribute attribute in factorySettings.Attributes())
                    {
                        this.element.SetAttributeValue(attribute.Name, attribute.Value);
                    }
                }
                this.server.Save();
            }

            public void Remove()
            {
                this.Require(this.CanRemove, "removed");
                this.element.Remove();
                this.server.installationSets.Remove(this);
                this.server.Save();
            }

            private bool IsSingleActiveKind()
            {
                return this.Type == InstallationSetKind.RCP_HIL || this.Type == InstallationSetKind.TORNETEC;
            }

            private void Require(bool allowed, string action)
            {
                if (!allowed)
                {
                    throw new InvalidOperationException("The installation set '" + this.DisplayName + "' cannot be " + action + ".");
                }
            }

            private bool Flag(string name, bool defaultValue)
            {
                return (bool?)this.element.Attribute(name) ?? defaultValue;
            }

            private int VersionPart(int index)
            {
                string[] parts = this.Version.Split('.');
                int value;
                return parts.Length > index && int.TryParse(parts[index], out value) ? value : 0;
            }

            private IEnumerable<string> MatlabVersions(string name)
            {
                return this.element.Elements(name).Select(e => e.Value).ToList();
            }
        }
    }
}
