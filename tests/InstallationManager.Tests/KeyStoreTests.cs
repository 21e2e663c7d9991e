/*
 * Exercises the license key store and the static view-model tables that show its items. The tables
 * are the tree of stored files and the merged grids of installation keys and runtime licenses.
 * Helpers write key files (ActivationResponse XML), runtime license files (plain lines) and zip
 * containers into a per-test folder, and AddShown adds one file to both the store and the tree.
 * Because the store is a singleton and the tables are static, the constructor empties all of them
 * before each test. The tests then cover adding, export and import, annotations, merging into a
 * packed key disk, removal and renewal through that shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using Xunit;

namespace InstallationManager.Tests
{
    public class KeyStoreTests
    {
        /// <summary>
        /// Early and Late differ only in expiration date. The selection, merge and renewal tests
        /// expect the later date to win.
        /// </summary>
        private const string Early = "ProdA:FULL,2030/12/31,x,info,#W1234567,VS7.2";
        private const string Late = "ProdA:FULL,2031/06/30,x,info,#W1234567,VS7.2";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a folder of its own.
        /// </summary>
        private readonly string folder = TestData.NewFolder();

        /// <summary>
        /// The first test starts the store as the program does, over an empty folder; each test
        /// then begins with an empty store and empty tables.
        /// </summary>
        public KeyStoreTests()
        {
            // A null KeyStoreRoot means the store has not been initialised yet in this process.
            if (KeyStore.Instance.KeyStoreRoot == null)
            {
                // Deletes anything left at the store's Current folder under common application
                // data before initialising.
                string current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec", "InstallationManager", "LicenseKeyStore", "Current");
                if (Directory.Exists(current))
                {
                    Directory.Delete(current, true);
                }

                Assert.True(KeyStore.Instance.Initialize());
                // Initialized may turn true only after Initialize returns, so the test polls it
                // for up to 10 000 ms.
                Assert.True(SpinWait.SpinUntil(() => KeyStore.Instance.Initialized, 10000));
                ReleasesAccessor.Instance.Initialize();
            }

            KeyStore.Instance.Clear();
            KeyDiskViewModel.Table.Clear();
            InstallationKeyInfo.Table.Clear();
            RuntimeLicenseInfo.Clear();
        }

        [Fact]
        public void AddingAFileStoresItsAnalysedCopyOnceByContent()
        {
            // The key helper gives build 1410 the CD version 9.1.
            string path = this.Key("a.ar", "7.2", 1410);
            Directory.CreateDirectory(Path.Combine(this.folder, "other"));
            File.Copy(path, Path.Combine(this.folder, "other", "b.ar"));

            bool duplicate;
            // Add returns the item's id. A copy with the same content, under another name and
            // folder, gets the same id and sets duplicate, so the store keeps one item in one
            // folder.
            string id = KeyStore.Instance.Add(path, out duplicate);
            Assert.False(duplicate);
            Assert.Equal(id, KeyStore.Instance.Add(Path.Combine(this.folder, "other", "b.ar"), out duplicate));
            Assert.True(duplicate);

            KeyStoreItem item = Assert.Single(KeyStore.Instance.Items);
            Assert.Equal(FileKind.KeyFile, item.Kind);
            Assert.Equal("ProdA", item.KeyFile.KeyName);
            // The stored copy has the same content as the source. Each item's folder also holds a
            // KeyStoreData.xml.
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(item.LocalFullPath.FullName));
            Assert.True(File.Exists(Path.Combine(KeyStore.Instance.KeyStoreRoot.FullName, id, "KeyStoreData.xml")));
            Assert.Single(KeyStore.Instance.KeyStoreRoot.GetDirectories());
        }

        [Fact]
        public void AContainersFilesAppearAsItsChildrenInTheTree()
        {
            // The zip helper deletes the source files after packing them, so the children below
            // come from the store's own extracted copies.
            KeyStoreItem item = this.AddShown(this.Zip("pack.zip", this.Key("a.ar", "7.2", 1410), this.License("license.dsp", Early)));

            Assert.Equal(FileKind.ZipFile, item.Kind);
            KeyDiskViewModel root = KeyDiskViewModel.Table.Single(row => row.IsRoot);
            // The order of the children is not fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "a.ar", "license.dsp" }, root.Children.Select(row => row.FileName).OrderBy(n => n));
            Assert.All(root.Children, row => Assert.Equal(root.Id, row.ParentId));
            Assert.Equal(FileKind.RuntimeFile, root.Children.Single(row => row.FileName == "license.dsp").Item.Kind);
            // The root's columns collect what its children hold: the release name comes from the
            // key's build 1410, and the dongle number comes from the digits after "#W" in the
            // license line.
            Assert.Equal("torneTec 2022-A", root.Releases);
            Assert.Equal("1234567", root.Dongles);
            Assert.Equal(Early, File.ReadAllText(item.Children.Single(c => c.FileName == "license.dsp").LocalFullPath.FullName).Trim());
        }

        [Fact]
        public void AnExportImportedAgainGivesTheSameItems()
        {
            this.AddShown(this.Key("a.ar", "7.2", 1410));
            this.AddShown(this.Zip("pack.zip", this.License("license.dsp", Early)));
            // One string per item from its id, checksum, kind and child count, sorted so the
            // comparison does not depend on order.
            var before = KeyStore.Instance.Items.Select(i => i.Uuid + i.Checksum + i.Kind + i.Children.Count).OrderBy(s => s).ToList();
            string export = Path.Combine(this.folder, "store.zip");

            this.Export(export);
            KeyStore.Instance.Clear();
            Assert.Empty(KeyStore.Instance.Items);
            Assert.True(KeyStore.Instance.ImportReplaceKeyStore(export));
            // The items are compared only after the imported store has been read back from disk.
            Assert.True(KeyStore.Instance.ReadKeystoreToCache());

            Assert.Equal(before, KeyStore.Instance.Items.Select(i => i.Uuid + i.Checksum + i.Kind + i.Children.Count).OrderBy(s => s));
            KeyStoreItem zip = KeyStore.Instance.Items.Single(i => i.Kind == FileKind.ZipFile);
            // The zip's child file is restored on disk along with the item.
            Assert.True(zip.Children[0].LocalFullPath.Exists);
        }

        [Fact]
        public void SelectingFilesFillsTheMergedGridsWithTheBestLicenseSelected()
        {
            this.AddShown(this.Key("a.ar", "7.2", 1410));
            this.AddShown(this.License("early.dsp", Early));
            this.AddShown(this.License("late.dsp", Late));

            KeyDiskViewModel.UpdateKeyDiskViewModel(true);
            // A second update with the same selection must not add rows again, because the key
            // table still holds a single row.
            KeyDiskViewModel.UpdateKeyDiskViewModel(true);
            InstallationKeyInfo key = Assert.Single(InstallationKeyInfo.Table);
            Assert.Equal("torneTec 2022-A", key.CDName);
            // Both licenses get a row, but only the one with the later expiration date is
            // selected.
            Assert.Equal(2, RuntimeLicenseInfo.Table.Count);
            Assert.Equal("2031/06/30", RuntimeLicenseInfo.Table.Single(info => info.IsSelected).ExpirationDate);
            // The result is true, null or false when all, some or none of the rows are selected.
            // The third argument stands for the given row's state: with it set to false the rows
            // are mixed, so the result is null.
            Assert.True(KeyDiskViewModel.UpdateSelectAllKeyDisks(KeyDiskViewModel.Table[0], true, true));
            Assert.Null(KeyDiskViewModel.UpdateSelectAllKeyDisks(KeyDiskViewModel.Table[0], true, false));

            foreach (KeyDiskViewModel root in KeyDiskViewModel.Table)
            {
                // Inverting each root leaves every row unselected, as the next assertion checks.
                KeyDiskViewModel.InvertSelected(root);
            }

            Assert.All(KeyDiskViewModel.Table, row => Assert.False(row.IsSelected));
            Assert.False(KeyDiskViewModel.UpdateSelectAllKeyDisks(KeyDiskViewModel.Table[0], true, false));
            // Updating with false empties both grids.
            KeyDiskViewModel.UpdateKeyDiskViewModel(false);
            Assert.Empty(InstallationKeyInfo.Table);
            Assert.Empty(RuntimeLicenseInfo.Table);
        }

        [Fact]
        public void AnnotationsAreSavedAndReadBackWithTheStore()
        {
            this.AddShown(this.Key("a.ar", "7.2", 1410));
            this.AddShown(this.Zip("pack.zip", this.License("license.dsp", Early)));
            KeyDiskViewModel key = KeyDiskViewModel.Table.Single(row => row.FileName == "a.ar");
            // SaveChangesToDisk stores this one row's annotation. SetAnnotationForSelected writes
            // only to selected rows, so the container row gets none.
            key.Annotation = "edited";
            key.SaveChangesToDisk();
            KeyDiskViewModel.Table.Single(row => row.FileName == "license.dsp").IsSelected = true;
            KeyDiskViewModel.SetAnnotationForSelected("applied");

            // The tree is rebuilt from what was read back from disk, so the annotations shown must
            // have been stored.
            KeyDiskViewModel.Table.Clear();
            Assert.True(KeyStore.Instance.ReadKeystoreToCache());
            foreach (KeyStoreItem item in KeyStore.Instance.Items)
            {
                KeyDiskViewModel.Add(item);
            }

            Assert.Equal("edited", KeyDiskViewModel.Table.Single(row => row.FileName == "a.ar").Annotation);
            Assert.Equal("applied", KeyDiskViewModel.Table.Single(row => row.FileName == "license.dsp").Annotation);
            Assert.Null(KeyDiskViewModel.Table.Single(row => row.FileName == "pack.zip").Annotation);
        }

        [Fact]
        public void MergeWritesThePackedKeyDiskAfterReportingInstallationsAndStandaloneFiles()
        {
            this.AddShown(this.Key("a.ar", "7.2", 1410));
            // A second "a.ar" inside the zip, with build 1436 and version 7.9, stands for a second
            // release.
            this.AddShown(this.Zip("pack.zip", this.Key("a.ar", "7.9", 1436)));
            // Build 0 matches no release, so this key is reported as a standalone key.
            this.AddShown(this.Key("odd.hwl", "7.2", 0));
            this.AddShown(this.License("early.dsp", Early));
            this.AddShown(this.License("late.dsp", Late));
            this.AddShown(this.License("other.dsp", "ProdB:FULL,,x,info,#F100,8.0"));
            KeyDiskViewModel.UpdateKeyDiskViewModel(true);

            int unrelated;
            List<string> installations, standaloneLicenses, standaloneKeys;
            // The results are expected to be two installations (one per build), "other.dsp" as the
            // standalone license, "odd.hwl" as the standalone key, and one unrelated item.
            KeyDiskViewModel.CollectInformationAboutMergedKeyDisk(out unrelated, out installations, out standaloneLicenses, out standaloneKeys);
            Assert.Equal(new[] { "torneTec 2022-A", "torneTec 2022-B" }, installations.OrderBy(n => n));
            Assert.Equal(new[] { Path.Combine(this.folder, "other.dsp") }, standaloneLicenses);
            Assert.Equal(new[] { Path.Combine(this.folder, "odd.hwl") }, standaloneKeys);
            Assert.Equal(1, unrelated);

            string piz = Path.Combine(this.folder, "merged.piz");
            Assert.True(KeyDiskViewModel.MergeKeyDisk(piz));
            using (ZipArchive zip = ZipFile.OpenRead(piz))
            {
                // The second "a.ar" is stored as "a_2.ar". Ordinal order puts "a.ar" before
                // "a_2.ar" because '.' sorts before '_'. All runtime licenses are merged into one
                // "license.dsp".
                Assert.Equal(new[] { "a.ar", "a_2.ar", "license.dsp", "odd.hwl" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                using (StreamReader reader = new StreamReader(zip.GetEntry("license.dsp").Open()))
                {
                    // The merged file keeps only Late of the two ProdA lines, plus the ProdB line.
                    // Its lines are split on the platform newline.
                    Assert.Equal(new[] { Late, "ProdB:FULL,,x,info,#F100,8.0" }, reader.ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));
                }
            }

            // Adding the packed file back gives a PizFile item with one child per entry, four in
            // all.
            Assert.Equal(FileKind.PizFile, this.AddShown(piz).Kind);
            Assert.Equal(4, KeyStore.Instance.Items.Single(i => i.Kind == FileKind.PizFile).Children.Count);
        }

        [Fact]
        public void RemovingAFileOfAContainerRemovesTheWholeContainer()
        {
            this.AddShown(this.Key("a.ar", "7.2", 1410));
            KeyStoreItem zip = this.AddShown(this.Zip("pack.zip", this.Key("b.ar", "7.2", 1410), this.License("license.dsp", Early)));

            // Starting from a child, the collected nodes are the container plus its two files, 1 +
            // 2 = 3.
            List<KeyDiskViewModel> nodes = KeyDiskViewModel.CollectTreeNodes(KeyDiskViewModel.Table.Single(row => row.FileName == "b.ar"));
            Assert.Equal(3, nodes.Count);
            // Clearing those rows removes the container from the store and deletes its folder, and
            // the standalone key stays.
            nodes.ForEach(KeyDiskViewModel.Clear);

            Assert.Equal("a.ar", Assert.Single(KeyDiskViewModel.Table).FileName);
            Assert.Null(KeyStore.Instance.GetById(zip.Uuid));
            Assert.False(Directory.Exists(zip.LocalPath));
        }

        [Fact]
        public void RenewingByKeyStoreTakesTheStoresRuntimeLicenseFiles()
        {
            string set = Directory.CreateDirectory(Path.Combine(this.folder, "set")).FullName;
            File.WriteAllLines(Path.Combine(set, "license.dsp"), new[] { Early });
            // The set's license file holds Early, and the store will hold Late for the same
            // product and dongle.
            TestData.StartSessionManager(this.folder, TestData.InstallationSet("Set", set, "TARGETLINK", new XElement("LicenseFile", Path.Combine(set, "license.dsp"))));
            this.AddShown(this.License("renewal.dsp", Late));

            // Renewing from the store replaces the set's Early line with Late.
            Assert.True(RuntimeLicenseViewModel.RenewLicensesByKeyStore());
            Assert.Equal(new[] { Late }, File.ReadAllLines(Path.Combine(set, "license.dsp")));
        }

        [Fact]
        public void KeysAndStoredLicensesShowTheProductThatASetHoldsUnderTheirName()
        {
            TestData.StartSessionManager(this.folder, TestData.InstallationSet("Set", this.folder, "TARGETLINK",
                new XElement("Product", new XAttribute("UniqueName", "proda"), new XAttribute("DisplayName", "Product A"))));
            this.AddShown(this.Key("a.ar", "7.2", 1410));
            this.AddShown(this.License("license.dsp", Early, "ProdB:FULL,,x,info,#F100,8.0"));

            KeyDiskViewModel.UpdateKeyDiskViewModel(true);
            Assert.Equal("Product A", Assert.Single(InstallationKeyInfo.Table).Product);
            Assert.Equal(new[] { "Product A", null }, RuntimeLicenseInfo.Table.OrderBy(info => info.Item.Name).Select(info => info.Product));
        }

        [Fact]
        public void TheKindFollowsTheExtensionOrTheContent()
        {
            // For ".txt" files the content decides the kind: a license line makes a runtime file,
            // other text makes Unknown. Only the runtime item's local path is listed.
            Assert.Equal(FileKind.RuntimeFile, this.AddShown(this.License("licenses.txt", Early)).Kind);
            Assert.Equal(FileKind.Unknown, this.AddShown(this.License("notes.txt", "no license here")).Kind);
            Assert.Equal(new[] { KeyStore.Instance.Items.Single(i => i.Kind == FileKind.RuntimeFile).LocalFullPath.FullName }, KeyDiskViewModel.GetLocalRuntimeLicenseFilePaths());

            bool duplicate;
            // The ".ar" file holds an ActivationRequest rather than an ActivationResponse. Add
            // still returns an id, but no item is kept, and after reading back no folder remains
            // for it. The count of two is the two ".txt" items.
            string id = KeyStore.Instance.Add(this.License("broken.ar", "<ActivationRequest KeyName=\"ProdA\"/>"), out duplicate);
            Assert.Null(KeyStore.Instance.GetById(id));
            Assert.True(KeyStore.Instance.ReadKeystoreToCache());
            Assert.False(Directory.Exists(Path.Combine(KeyStore.Instance.KeyStoreRoot.FullName, id)));
            Assert.Equal(2, KeyStore.Instance.Items.Count);
        }

        [Fact]
        public void AnExportedStoreAddedAsAFileKeepsTheStoreReadable()
        {
            this.AddShown(this.Key("a.ar", "7.2", 1410));
            string export = Path.Combine(this.folder, "store.zip");
            this.Export(export);

            // The exported zip, added as an ordinary file, becomes a container whose single child
            // is "a.ar". Reading the store back still gives exactly the two items.
            KeyStoreItem item = this.AddShown(export);
            Assert.Equal("a.ar", Path.GetFileName(Assert.Single(item.Children).FileName));
            Assert.True(KeyStore.Instance.ReadKeystoreToCache());
            Assert.Equal(2, KeyStore.Instance.Items.Count);
        }

        /// <summary>
        /// Writes what KeyStore.Export writes, a zip of the store folder; Export itself names WPF
        /// types (its error box), so it does not run here.
        /// </summary>
        private void Export(string path)
        {
            ZipFile.CreateFromDirectory(KeyStore.Instance.KeyStoreRoot.FullName, path);
        }

        private KeyStoreItem AddShown(string path)
        {
            bool duplicate;
            // The item is looked up by the id that Add returns, so a duplicate file gives back the
            // stored item.
            KeyStoreItem item = KeyStore.Instance.GetById(KeyStore.Instance.Add(path, out duplicate));
            KeyDiskViewModel.Add(item);
            return item;
        }

        private string Key(string name, string version, int build)
        {
            string path = Path.Combine(this.folder, name);
            // Build 1436 gets CD version 9.2 and every other build 9.1. The tests use 1436 for the
            // second release.
            new XElement("ActivationResponse", new XAttribute("KeyName", "ProdA"), new XAttribute("Version", version),
                new XAttribute("CDBuildNo", build), new XAttribute("CDVersion", build == 1436 ? "9.2" : "9.1")).Save(path);
            return path;
        }

        private string License(string name, params string[] lines)
        {
            string path = Path.Combine(this.folder, name);
            // Each line, the last one included, is written with the platform newline.
            File.WriteAllLines(path, lines);
            return path;
        }

        private string Zip(string name, params string[] files)
        {
            string path = Path.Combine(this.folder, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    // Each source file is deleted once it is packed, so only the container stays
                    // in the folder.
                    File.Delete(file);
                }
            }

            return path;
        }
    }
}
