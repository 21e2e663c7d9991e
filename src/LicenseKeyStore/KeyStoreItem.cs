namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    using ICSharpCode.SharpZipLib.Zip;

    using torneTec.SessionManagerGUI.FileAccessor;

    /// <summary>
    /// The kind of a file in the key store.
    /// </summary>
    public enum FileKind
    {
        Unknown,
        KeyFile,
        RuntimeFile,
        ZipFile,
        PizFile
    }

    /// <summary>
    /// One file of the key store, saved as KeyStoreData.xml beside its copy; a container (.zip, .piz)
    /// holds its unpacked files as children.
    /// </summary>
    [Serializable]
    public class KeyStoreItem
    {
        private static XmlSerializer serializer;

        public KeyStoreItem()
        {
            this.Children = new List<KeyStoreItem>();
            this.Dongles = new List<string>();
        }

        public KeyStoreItem(string fileName, string sourceDirectory, string localPath)
            : this()
        {
            this.FileName = fileName;
            this.SourceDirectory = sourceDirectory;
            this.LocalPath = localPath;
            this.Date = DateTime.Now;
        }

        public string Uuid { get; set; }

        public string Checksum { get; set; }

        public bool Valid { get; set; }

        /// <summary>
        /// Gets or sets the file name; for a child, the entry name inside its container.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the folder the file was added from; for a child, the container's path.
        /// </summary>
        public string SourceDirectory { get; set; }

        public string LocalPath { get; set; }

        /// <summary>
        /// Gets or sets when the file was added to the key store.
        /// </summary>
        public DateTime Date { get; set; }

        public string Annotation { get; set; }

        public FileKind Kind { get; set; }

        /// <summary>
        /// Gets or sets the content of a key file.
        /// </summary>
        public KeyFileItem KeyFile { get; set; }

        /// <summary>
        /// Gets or sets the dongle numbers of a runtime license file.
        /// </summary>
        public List<string> Dongles { get; set; }

        public List<KeyStoreItem> Children { get; set; }

        public FileInfo LocalFullPath
        {
            get { return new FileInfo(Path.Combine(this.LocalPath, this.FileName)); }
        }

        /// <summary>
        /// Gets the name of the release a key file belongs to, or an empty string.
        /// </summary>
        internal string Release
        {
            get
            {
                return this.KeyFile == null ? string.Empty : ReleasesAccessor.Instance.GetReleaseByCDBuildNumberAndVersion(
                    this.KeyFile.CdBuildNumber.ToString(CultureInfo.InvariantCulture), this.KeyFile.CdVersion);
            }
        }

        private static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(KeyStoreItem));
                }

                return serializer;
            }
        }

        public void ComputeMD5()
        {
            using (var md5 = MD5.Create())
            using (var stream = this.LocalFullPath.OpenRead())
            {
                this.Checksum = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Finds the kind and reads the content: a key file by its extension, a runtime license
        /// file by its lines; a container is unpacked beside it, one level deep.
        /// </summary>
        public void Analyse()
        {
            this.Analyse(true);
        }

        private void Analyse(bool unpack)
        {
            switch (Path.GetExtension(this.FileName).ToLowerInvariant())
            {
                case ".ar":
                case ".hwl":
                case ".crf":
                    this.Kind = FileKind.KeyFile;
                    this.KeyFile = ReadKeyFile(this.LocalFullPath.FullName);
                    break;
                case ".zip":
                    this.Kind = FileKind.ZipFile;
                    break;
                case ".piz":
                    this.Kind = FileKind.PizFile;
                    break;
                default:
                    var accessor = new RuntimeLicenseFileAccessor();
                    if (accessor.TryLoad(this.LocalFullPath.FullName) && accessor.RuntimeLicenseItems.Count > 0)
                    {
                        this.Kind = FileKind.RuntimeFile;
                        this.Dongles = accessor.GetDongles();
                    }

                    break;
            }

            if (unpack && (this.Kind == FileKind.ZipFile || this.Kind == FileKind.PizFile))
            {
                this.Unpack();
            }

            this.Valid = true;
        }

        /// <summary>
        /// Reads an activation request (.ar) or response (.hwl, .crf): an XML file whose root element
        /// holds the attributes KeyName, Version (the product version, as in runtime license lines),
        /// CDBuildNo (a number) and CDVersion, e.g.
        /// &lt;ActivationResponse KeyName="ProdA" Version="7.2" CDBuildNo="1410" CDVersion="9.1"/&gt;.
        /// </summary>
        private static KeyFileItem ReadKeyFile(string path)
        {
            XElement key = XElement.Load(path);
            return new KeyFileItem
            {
                KeyName = (string)key.Attribute("KeyName"),
                Version = (string)key.Attribute("Version"),
                CdBuildNumber = (int)key.Attribute("CDBuildNo"),
                CdVersion = (string)key.Attribute("CDVersion")
            };
        }

        /// <summary>
        /// Extracts the container's files into its folder and adds them as children; an entry
        /// named like the key store's own data file is left out.
        /// </summary>
        private void Unpack()
        {
            const string DataFileFilter = "-(^|/)KeyStoreData[.]xml$";
            var container = this.LocalFullPath.FullName;
            new FastZip().ExtractZip(container, this.LocalPath, DataFileFilter);
            var filter = new ICSharpCode.SharpZipLib.Core.NameFilter(DataFileFilter);
            using (var zip = new ZipFile(container))
            {
                foreach (var entry in zip.Cast<ZipEntry>().Where(e => e.IsFile && filter.IsMatch(e.Name)))
                {
                    var child = new KeyStoreItem(entry.Name, Path.Combine(this.SourceDirectory, this.FileName), this.LocalPath);
                    child.Analyse(false);
                    this.Children.Add(child);
                }
            }
        }

        public void SaveToFile(string fileName)
        {
            using (var writer = new StreamWriter(fileName))
            {
                Serializer.Serialize(writer, this);
            }
        }

        public static bool LoadFromFile(string fileName, out KeyStoreItem obj, out Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                using (var reader = XmlReader.Create(fileName))
                {
                    obj = (KeyStoreItem)Serializer.Deserialize(reader);
                }

                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }
    }
}
