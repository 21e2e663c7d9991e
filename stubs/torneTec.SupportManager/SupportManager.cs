// Stand-in for the torneTec Support Manager, a component of the product that is not part of this
// repository: it collects the support information, saves it as a zip archive and prepares a mail.
namespace torneTec.SupportManager
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Support;
    using torneTec.SupportManager.Interfaces;

    /// <summary>
    /// The support manager.
    /// </summary>
    public class SupportManager : ISupportManager
    {
        /// <summary>
        /// An archive larger than this is too large for a mail without asking.
        /// </summary>
        private const long LargeMailSize = 10 * 1024 * 1024;

        private readonly List<InformationGroup> informationGroups = new List<InformationGroup>();

        public string ProductVersion { get; set; }

        public IEnumerable<ISupportInformationGroup> InformationGroups => this.informationGroups;

        public UserInformation UserInformation { get; } = new UserInformation();

        public IList<string> AdditionalFiles { get; } = new List<string>();

        /// <summary>
        /// Builds the information tree: the basic group with the installation sets and the versions,
        /// then the license files' contents, collected on demand. Empty entries are left out.
        /// </summary>
        public void Initialize(ISessionManager sessionManager)
        {
            List<IInstallationSet> sets = sessionManager.InstallationSets.ToList();
            this.AddGroup("Basic information",
                new InformationCategory("Installation sets", sets.Select(set => new InformationItem(set.DisplayName, false, () => DescribeInstallationSet(set)))),
                new InformationCategory("Versions", new[] { new InformationItem("Machine", false, DescribeMachine), new InformationItem("Program", false, this.DescribeProgram) }));
            this.AddGroup("Extended information",
                new InformationCategory("License files", sets.SelectMany(set => set.LicenseFilePaths).Distinct().Select(path => new InformationItem(path, true, () => File.ReadAllText(path)))));
        }

        /// <summary>
        /// Writes the zip archive: the description, the text of the selected items (collected anew)
        /// and the additional files.
        /// </summary>
        public void SaveInformation(string filePath)
        {
            StringBuilder information = new StringBuilder();
            foreach (InformationGroup group in this.informationGroups)
            {
                foreach (InformationCategory category in group.Children)
                {
                    foreach (InformationItem item in category.Children.Where(item => item.IsSelected == true))
                    {
                        item.CollectNow();
                        information.AppendFormat("=== {0} / {1} / {2}", group.DisplayName, category.DisplayName, item.DisplayName).AppendLine();
                        information.AppendLine(item.DisplayRepresentation ?? "Collecting failed: " + item.LastDisplayRepresentationError).AppendLine();
                    }
                }
            }

            using (ZipArchive archive = new ZipArchive(File.Create(filePath), ZipArchiveMode.Create))
            {
                WriteEntry(archive, "Description.txt", this.UserInformation.Description);
                WriteEntry(archive, "SupportInformation.txt", information.ToString());
                foreach (string file in this.AdditionalFiles)
                {
                    archive.CreateEntryFromFile(file, "AdditionalFiles/" + Path.GetFileName(file));
                }
            }
        }

        /// <summary>
        /// Builds the archive in the temporary folder; a large one is saved where the user chooses
        /// instead, if the user wants. Else the mail goes to the mail client.
        /// </summary>
        public PrepareMailOption PrepareMail(IDisplayMailError displayMailError)
        {
            string folder = Path.Combine(Path.GetTempPath(), "torneTec", "SupportManager");
            Directory.CreateDirectory(folder);
            string archivePath = Path.Combine(folder, "SupportInformation.zip");
            this.SaveInformation(archivePath);

            long size = new FileInfo(archivePath).Length;
            if (size > LargeMailSize)
            {
                string filePath;
                PrepareMailOption answer = displayMailError.QueryLargeMailHandling(size, out filePath);
                if (answer == PrepareMailOption.LargeButton)
                {
                    File.Copy(archivePath, filePath, true);
                }
                if (answer != PrepareMailOption.Continue)
                {
                    return answer;
                }
            }

            MailClient.Send("Support information " + this.ProductVersion, this.UserInformation.Description, archivePath);
            return PrepareMailOption.Continue;
        }

        private static void WriteEntry(ZipArchive archive, string name, string text)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        private static string DescribeInstallationSet(IInstallationSet set)
        {
            return string.Join(Environment.NewLine,
                new[]
                {
                    "Name: " + set.DisplayName,
                    "Type: " + set.Type,
                    "Platform: " + set.PlatformType,
                    "Version: " + set.Version,
                    "Root directory: " + set.RootDirectory,
                    "Active: " + set.IsActive,
                    "Products:",
                }
                .Concat(set.Products.Select(product => string.Format("  {0} {1} ({2}){3}", product.DisplayName, product.Version, product.UniqueName, product.DependsOnMatlab ? ", depends on MATLAB" : string.Empty)))
                .Concat(new[] { "License files:" })
                .Concat(set.LicenseFilePaths.Select(path => "  " + path)));
        }

        private static string DescribeMachine()
        {
            return string.Join(Environment.NewLine,
                "Machine name: " + Environment.MachineName,
                "Operating system: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")",
                "Processors: " + Environment.ProcessorCount,
                "Runtime: " + RuntimeInformation.FrameworkDescription + " (" + RuntimeInformation.ProcessArchitecture + ")",
                "Culture: " + CultureInfo.CurrentCulture.Name);
        }

        private string DescribeProgram()
        {
            Assembly program = Assembly.GetEntryAssembly();
            return string.Join(Environment.NewLine,
                "Product version: " + this.ProductVersion,
                "Program: " + program.GetName().Name + " " + program.GetName().Version,
                "Folder: " + AppContext.BaseDirectory);
        }

        private void AddGroup(string displayName, params InformationCategory[] categories)
        {
            InformationGroup group = new InformationGroup(displayName, categories.Where(category => category.Children.Count > 0));
            if (group.Children.Count > 0)
            {
                this.informationGroups.Add(group);
            }
        }
    }
}
