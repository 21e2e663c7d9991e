namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    using System;
    using System.Collections.Generic;
    using System.IO;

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
    /// One file of the key store.
    /// </summary>
    public class KeyStoreItem
    {
        public KeyStoreItem()
        {
        }

        public KeyStoreItem(string fileName, string sourceDirectory, string localPath)
        {
            throw new NotImplementedException();
        }

        public string Uuid { get; set; }

        public string Checksum { get; set; }

        public bool Valid { get; set; }

        public string LocalPath { get; set; }

        public FileKind Kind { get; set; }

        public List<KeyStoreItem> Children { get; set; }

        public FileInfo LocalFullPath
        {
            get { throw new NotImplementedException(); }
        }

        public void ComputeMD5()
        {
            throw new NotImplementedException();
        }

        public void Analyse()
        {
            throw new NotImplementedException();
        }

        public void SaveToFile(string fileName)
        {
            throw new NotImplementedException();
        }

        public static bool LoadFromFile(string fileName, out KeyStoreItem obj, out Exception exception)
        {
            throw new NotImplementedException();
        }
    }
}
