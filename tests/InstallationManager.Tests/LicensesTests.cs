/*
 * Tests the runtime-license, network-license, dongle and license-backup view models against
 * installation sets whose "license.dsp" files the Set helper writes into per-test sub-folders.
 * Each test starts a session manager over its sets and lets the static view models read or change
 * the files. It then checks the file lines or the table rows. Because the tables and the backup
 * manager are static or singletons, each test fills them anew through ReadToCache or Initialize. A
 * license line starting with "# " is an excluded entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerInterfaces;
using Xunit;
using Rt = torneTec.SessionManagerGUI.LicenseInfoView.RuntimeLicenseViewModel;

namespace InstallationManager.Tests
{
    public class LicensesTests
    {
        private readonly string folder = TestData.NewFolder();

        /// <summary>
        /// An installation set in the folder's sub-folder of its name, with a license.dsp of the lines.
        /// </summary>
        private XElement Set(string name, params string[] lines)
        {
            string dir = Directory.CreateDirectory(Path.Combine(this.folder, name)).FullName;
            File.WriteAllLines(Path.Combine(dir, "license.dsp"), lines);
            // The set points at its file through a LicenseFile element.
            return TestData.InstallationSet(name, dir, "TARGETLINK", new XElement("LicenseFile", Path.Combine(dir, "license.dsp")));
        }

        private string[] Lines(string name)
        {
            return File.ReadAllLines(Path.Combine(this.folder, name, "license.dsp"));
        }

        private static XElement Dongle(int id)
        {
            // The number is matched against the identification number of license entries.
            return new XElement("Dongle", new XAttribute("LicenseIdentificationNumber", id));
        }

        [Fact]
        public void TheTableHasARowPerEntryOfEachSetAndTracksTheSelection()
        {
            ISessionManager sm = TestData.StartSessionManager(this.folder,
                this.Set("A", "ProdA:FULL,2099/12/31,x,info,#W1,VS7.2", "# ProdB:DEMO,,x,info,#N2,VS7.2"),
                this.Set("B", "ProdC:FULL,,x,info,#F0,VS7.2"),
                this.Set("Bad", "ProdD:FULL,,x,info,#F0,VS7.2", "no license line"));

            // A file with a line the accessor cannot parse is left out, as saving it would drop the line.
            Assert.False(Rt.ReadToCache(sm));
            // Each entry of each set gets a row, the excluded one too, which is shown as inactive.
            // The identification number is the number after "#W", "#N" or "#F".
            Assert.Equal(new[] { "A ProdA 1 True", "A ProdB 2 False", "B ProdC 0 True" },
                Rt.Table.Select(r => r.InstSetDisplayName + " " + r.Name + " " + r.IdentificationNumber + " " + r.IsActive));
            // An empty expiration date is shown as "permanent".
            Assert.Equal("permanent", Rt.Table[2].ExpirationDate);

            Rt.SelectLicensesOfInstallation(true, "A");
            // Both of A's rows are selected and B's is not, so the state is mixed (null). Passing
            // B's row as selected then gives true.
            Assert.Null(Rt.UpdateSelectAllRuntimeLic());
            Assert.True(Rt.UpdateSelectAllRuntimeLic(Rt.Table[2], false, true));
            // The arguments only change the returned state, not the rows' flags, so only A's two
            // rows are reported.
            Assert.Equal(new[] { "ProdA", "ProdB" }, Rt.ReportSelectedRuntimeLicenses().Select(r => r.Name));
            Rt.SetIsSelectedForAll(true);
            Assert.True(Rt.UpdateSelectAllRuntimeLic());
            // With every row selected, counting row 0 as unselected makes the state mixed again.
            Assert.Null(Rt.UpdateSelectAllRuntimeLic(Rt.Table[0], true, false));
        }

        [Fact]
        public void RefreshingShowsWhichNodeLicensesHaveTheirDongle()
        {
            ISessionManager sm = TestData.StartSessionManager(this.folder,
                this.Set("A", "ProdA:FULL,,x,info,#W1234,VS7.2", "ProdB:FULL,,x,info,#W999,VS7.2", "ProdC:FULL,,x,info,#N5,VS7.2"),
                Dongle(1234));
            Rt.ReadToCache(sm);
            // "#W" entries get true or false depending on whether a dongle with their number is
            // listed, and the "#N" entry gets null.
            Assert.Equal(new bool?[] { true, false, null }, Rt.Table.Select(r => r.DongleAvailable));
            Assert.Equal("WIBU execution key not found or invalid.", Rt.Table[1].Note);

            string dataFile = Path.Combine(this.folder, "InstallationSets.xml");
            XDocument data = XDocument.Load(dataFile);
            // Dongle 999 is added to the data file directly. Computing and refreshing then updates
            // the existing rows without reading the licenses again.
            data.Root.Add(Dongle(999));
            data.Save(dataFile);
            Rt.ComputeAvailableDongles();
            Rt.RefreshAvailableDongles();
            Assert.True(Rt.Table[1].DongleAvailable);
        }

        [Fact]
        public void RenewByFileTakesTheStrongestLicenseAndAddsNone()
        {
            TestData.StartSessionManager(this.folder,
                this.Set("A", "ProdA:FULL,2001/01/01,x,info,#W1,VS7.2", "ProdP:FULL,,x,info,#W1,VS7.2"));
            string renewal = Path.Combine(this.folder, "renewal.dsp");
            // Of the two new ProdA lines, the 2099 one wins over the 2098 one and replaces the
            // 2001 entry. ProdP's permanent entry is kept instead of a dated one. ProdN is not in
            // the set, so it is not added.
            File.WriteAllLines(renewal, new[] { "ProdA:FULL,2099/01/01,x,newer,#W1,VS7.2", "ProdA:FULL,2098/01/01,x,new,#W1,VS7.2",
                "ProdP:FULL,2099/01/01,x,info,#W1,VS7.2", "ProdN:FULL,,x,info,#W1,VS7.2" });

            Assert.True(Rt.RenewLicensesByFile(renewal));
            Assert.Equal(new[] { "ProdA:FULL,2099/01/01,x,newer,#W1,VS7.2", "ProdP:FULL,,x,info,#W1,VS7.2" }, this.Lines("A"));
        }

        [Fact]
        public void RenewAndAddAddsTheChosenLicensesToTheChosenSetsByStrategy()
        {
            ISessionManager sm = TestData.StartSessionManager(this.folder,
                this.Set("A", "ProdA:FULL,,x,info,#W1,VS7.2"), this.Set("B", "ProdA:FULL,,x,info,#W1,VS7.2"));
            string source = Path.Combine(this.folder, "new.dsp");
            File.WriteAllLines(source, new[] { "ProdA:FULL,,x,info,#W2,VS7.2", "ProdC:FULL,,x,info,#W2,VS7.2", "ProdA:FULL,,x,info,#W3,VS7.2" });
            List<string> ids;
            // The ids are the distinct numbers in file order: 2 and then 3, with ProdC sharing 2.
            Assert.True(Rt.GetContainedLicenseIDs(source, out ids));
            Assert.Equal(new[] { "2", "3" }, ids);
            List<IInstallationSet> setA = sm.InstallationSets.Take(1).ToList();
            List<string> files = new List<string> { source };

            // This strategy adds id 2 only for products the set already has, so ProdA "#W2" is
            // added and ProdC is not. B is not among the chosen sets and stays unchanged.
            Assert.True(Rt.PromoteAndAddLicenses(new List<string> { "2" }, setA, files, Rt.RenewAndAddStrategy.AddAccordingInstalledLicense));
            Assert.Equal(new[] { "ProdA:FULL,,x,info,#W1,VS7.2", "ProdA:FULL,,x,info,#W2,VS7.2" }, this.Lines("A"));
            Assert.Equal(new[] { "ProdA:FULL,,x,info,#W1,VS7.2" }, this.Lines("B"));

            // ForceAddAll also adds ProdC and does not repeat the ProdA "#W2" line already
            // present.
            Assert.True(Rt.PromoteAndAddLicenses(new List<string> { "2" }, setA, files, Rt.RenewAndAddStrategy.ForceAddAll));
            Assert.Equal(new[] { "ProdA:FULL,,x,info,#W1,VS7.2", "ProdA:FULL,,x,info,#W2,VS7.2", "ProdC:FULL,,x,info,#W2,VS7.2" }, this.Lines("A"));
            // The Unknown strategy makes the call return false.
            Assert.False(Rt.PromoteAndAddLicenses(ids, setA, files, Rt.RenewAndAddStrategy.Unknown));
        }

        [Fact]
        public void TheSecondLicenseFileOfAnRcpAndHilSetFrom72IsKeptAClone()
        {
            XElement set = this.Set("A", "ProdA:FULL,,x,info,#W1,VS7.2");
            // RCP_HIL at version 7.2, with a second LicenseFile listed after the first.
            set.SetAttributeValue("Type", "RCP_HIL");
            set.SetAttributeValue("Version", "7.2");
            string clone = Path.Combine(this.folder, "clone.dsp");
            File.WriteAllText(clone, "old\n");
            set.Add(new XElement("LicenseFile", clone));
            Rt.ReadToCache(TestData.StartSessionManager(this.folder, set));
            // The second file is not read as a source of rows of its own.
            Assert.Single(Rt.Table);

            Rt.Table[0].IsSelected = true;
            Rt.DeActivateSelectedLicenses();
            // After the change, the second file holds exactly the first file's lines, and its old
            // content is gone.
            Assert.Equal(new[] { "# ProdA:FULL,,x,info,#W1,VS7.2" }, File.ReadAllLines(clone));
        }

        [Fact]
        public void RemovingDropsTheExpiredAndTheSelectedEntriesFromTheFile()
        {
            ISessionManager sm = TestData.StartSessionManager(this.folder, this.Set("A",
                "ProdA:FULL,2001/01/01,x,info,#W1,VS7.2", "ProdB:FULL,2099/01/01,x,info,#W1,VS7.2", "ProdC:FULL,,x,info,#W1,VS7.2"));
            Rt.ReadToCache(sm);

            Rt.RemoveExpiredLicenses();
            Assert.Equal(new[] { "ProdB:FULL,2099/01/01,x,info,#W1,VS7.2", "ProdC:FULL,,x,info,#W1,VS7.2" }, this.Lines("A"));
            Rt.Table.Single(r => r.Name == "ProdC").IsSelected = true;
            Rt.RemoveSelectedLicenses();
            Assert.Equal(new[] { "ProdB:FULL,2099/01/01,x,info,#W1,VS7.2" }, this.Lines("A"));
            Assert.Equal(new[] { "ProdB" }, Rt.Table.Select(r => r.Name));
        }

        [Fact]
        public void ExcludingWritesTheEntryAsACommentAndIncludingTakesItBack()
        {
            ISessionManager sm = TestData.StartSessionManager(this.folder, this.Set("A", "ProdA:FULL,,x,info,#W1,VS7.2", "ProdB:FULL,,x,info,#W1,VS7.2"));
            Rt.ReadToCache(sm);
            Rt.Table[0].IsSelected = true;

            Rt.DeActivateSelectedLicenses();
            // The excluded entry is written after the others with "# " in front. Including it puts
            // it back ahead of ProdB.
            Assert.Equal(new[] { "ProdB:FULL,,x,info,#W1,VS7.2", "# ProdA:FULL,,x,info,#W1,VS7.2" }, this.Lines("A"));
            Rt.ActivateSelectedLicenses();
            Assert.Equal(new[] { "ProdA:FULL,,x,info,#W1,VS7.2", "ProdB:FULL,,x,info,#W1,VS7.2" }, this.Lines("A"));
        }

        [Fact]
        public void AnEntryExcludedThroughOneOfTwoSetsSharingTheFileStaysExcludedWhenTheTabWritesTheFiles()
        {
            // B lists A's file, so the table holds every entry twice.
            ISessionManager sm = TestData.StartSessionManager(this.folder, this.Set("A", "ProdA:FULL,,x,info,#W1,VS7.2", "ProdB:FULL,,x,info,#W1,VS7.2"),
                TestData.InstallationSet("B", this.folder, "TARGETLINK", new XElement("LicenseFile", Path.Combine(this.folder, "A", "license.dsp"))));
            Rt.ReadToCache(sm);
            Assert.Equal(new[] { "A", "A", "B", "B" }, Rt.Table.Select(r => r.InstSetDisplayName));
            Rt.Table[0].IsSelected = true;
            Rt.DeActivateSelectedLicenses();

            // The validator of the running program checks these sets; its Refresh stops at the
            // administrator check off Windows, and its license flag is evaluated anew.
            try
            {
                PreconditionValidator.Instance.Initialize(sm);
            }
            catch (PlatformNotSupportedException)
            {
            }

            typeof(PreconditionValidator).GetField("canModifyRuntimeLicenseFiles", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(PreconditionValidator.Instance, null);
            // The file is written for both sets. B's row for ProdA was never excluded, yet the
            // exclusion made through A stays in the file.
            Rt.DumpToDisk();
            Assert.Equal(new[] { "ProdB:FULL,,x,info,#W1,VS7.2", "# ProdA:FULL,,x,info,#W1,VS7.2" }, this.Lines("A"));
        }

        [Fact]
        public void ABackupRestoresEachLicenseFileOfAFolderInAnyCultureAndIsDeletedFromDisk()
        {
            XElement set = this.Set("A", "ProdA:FULL,,x,info,#W1,VS7.2");
            string extra = Path.Combine(this.folder, "A", "extra.dsp");
            File.WriteAllText(extra, "ProdE:FULL,,x,info,#W1,VS7.2\n");
            set.Add(new XElement("LicenseFile", extra));
            ISessionManager sm = TestData.StartSessionManager(this.folder, set);
            LicenseBackupManager.Instance.Initialize();
            string annotation = Guid.NewGuid().ToString();

            // A non-empty result means the baseline was made, copying both license files of the
            // set.
            Assert.NotEqual(String.Empty, Rt.CreateBaseline(annotation, "User triggered license configuration backup."));
            File.WriteAllText(Path.Combine(this.folder, "A", "license.dsp"), "changed\n");
            File.WriteAllText(extra, "changed\n");
            LicenseBackupItem backup = Rt.LicenseBackups.Single(b => b.Annotation == annotation);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // A culture with other AM/PM designators is set while restoring, so the backup's
            // timestamp must be read the same way in any culture.
            CultureInfo other = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            other.DateTimeFormat.AMDesignator = "vorm.";
            other.DateTimeFormat.PMDesignator = "nachm.";
            CultureInfo.CurrentCulture = other;
            try
            {
                LicenseBackupManager.Instance.Restore(backup.TimeStamp);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Both files get back the content they had at the baseline.
            Assert.Equal(new[] { "ProdA:FULL,,x,info,#W1,VS7.2" }, this.Lines("A"));
            Assert.Equal("ProdE:FULL,,x,info,#W1,VS7.2\n", File.ReadAllText(extra));
            // The second list holds backups to delete. Deleting removes the backup's folder under
            // "LicBackup".
            Rt.SyncLicenseBackupWithDisk(new List<LicenseBackupItem>(), new List<LicenseBackupItem> { backup });
            Assert.False(Directory.Exists(Path.Combine(this.folder, "A", "LicBackup", backup.UniqueName)));
            // The table is read again from the restored files.
            Rt.RefreshForRestore();
            Assert.Equal(new[] { "ProdA", "ProdE" }, Rt.Table.Select(r => r.Name));

            // A backup whose user annotation was never set is read back with an empty one.
            LicenseBackupItem unannotated = new LicenseBackupItem(DateTime.Now) { ToolAnnotation = "tool" };
            DirectoryInfo annotationFolder = Directory.CreateDirectory(Path.Combine(this.folder, "annotation"));
            unannotated.WriteAnnotation(annotationFolder);
            unannotated.ReadAnnotation(annotationFolder);
            Assert.Equal(new[] { "", "tool" }, new[] { unannotated.Annotation, unannotated.ToolAnnotation });
        }

        [Fact]
        public void OnlyBackupsOlderThanTheNewestTenCanBeDeleted()
        {
            XElement set = this.Set("A", "ProdA:FULL,,x,info,#W1,VS7.2");
            // The random hour offset in 2099 places these backups after the others, so the filter
            // below picks exactly these twelve.
            DateTime start = new DateTime(2099, 1, 1).AddHours(new Random().Next(8000));
            for (int i = 0; i < 12; i++)
            {
                // The folders are named with DateTimeToTimeStamp, the form the manager reads back
                // as backup times.
                string dir = Path.Combine(this.folder, "A", "LicBackup", LicenseBackupItem.DateTimeToTimeStamp(start.AddMinutes(i)));
                Directory.CreateDirectory(dir);
                File.Copy(Path.Combine(this.folder, "A", "license.dsp"), Path.Combine(dir, "license.dsp"));
            }

            TestData.StartSessionManager(this.folder, set);
            LicenseBackupManager.Instance.Initialize();
            List<LicenseBackupItem> mine = Rt.LicenseBackups.Where(b => b.TimeStamp >= start).OrderBy(b => b.TimeStamp).ToList();

            // Of the twelve, only the two oldest may be deleted by the user, and the newest ten
            // may not.
            Assert.Equal(new[] { true, true }.Concat(Enumerable.Repeat(false, 10)), mine.Select(b => b.CanUserDelete));
            // The sync still deletes every backup listed, the newest ten included, from disk and
            // from the list.
            Rt.SyncLicenseBackupWithDisk(new List<LicenseBackupItem>(), mine);
            Assert.Empty(Directory.GetDirectories(Path.Combine(this.folder, "A", "LicBackup")));
            Assert.DoesNotContain(Rt.LicenseBackups, b => b.TimeStamp >= start);
        }

        [Fact]
        public void TheServerOfTheSelectedNetworkLicenseSetsIsWrittenToLicenseDat()
        {
            // C's license file does not exist, so its row is read-only.
            XElement missing = TestData.InstallationSet("C", this.folder, "TARGETLINK", new XElement("LicenseFile", Path.Combine(this.folder, "none", "license.dsp")));
            ISessionManager sm = TestData.StartSessionManager(this.folder,
                this.Set("A", "ProdN:FULL,,x,info,#N5,VS7.2"), this.Set("B", "ProdA:FULL,,x,info,#W1,VS7.2"), missing);
            string licenseDat = Path.Combine(this.folder, "A", "license.dat");
            File.WriteAllText(licenseDat, "SERVER host1 ANY 27000\nUSE_SERVER\n");

            Assert.True(NetLicenseViewModel.ReadToCache(sm));
            // Only A has a "#N" entry, so only A is a network-license set. Its server and port
            // come from its "license.dat".
            Assert.Equal(new[] { "A host1 27000 True False", "B   False False", "C   False True" }, NetLicenseViewModel.Table.Select(r =>
                r.Name + " " + r.LicenseServerName + " " + r.LicenseServerPort + " " + r.IsNetworkLicense + " " + r.IsReadOnly));
            NetLicenseViewModel.UpdateNetLicViewModel(true);
            // Updating with true selects only the network-license rows.
            Assert.Equal(new[] { true, false, false }, NetLicenseViewModel.Table.Select(r => r.IsSelected));
            // Counting row 0 as unselected leaves no row selected, so the result is false.
            Assert.False(NetLicenseViewModel.UpdateSelectAllNetLic(NetLicenseViewModel.Table[0], true, false));

            // The host is trimmed before it is written, and the old content is kept in a ".bak"
            // file. B was not selected, so no "license.dat" is written for it.
            NetLicenseViewModel.SetLicServerAndPortForSelected(" srv2 ", "28000");
            string host, hostID, port;
            Assert.True(NetLicenseFileAccessor.Read(licenseDat, out host, out hostID, out port));
            Assert.Equal("srv2 ANY 28000", host + " " + hostID + " " + port);
            Assert.Contains("SERVER host1 ANY 27000", File.ReadAllText(licenseDat + ".bak"));
            Assert.False(File.Exists(Path.Combine(this.folder, "B", "license.dat")));
        }

        [Fact]
        public void DongleInfoListsTheConnectedDongles()
        {
            TestData.StartSessionManager(this.folder, Dongle(1234), Dongle(77));
            // Refresh returns false here, yet the table still lists both dongles in the order of
            // the data.
            Assert.False(DongleViewModel.Refresh());
            Assert.Equal(new[] { 1234, 77 }, DongleViewModel.Table.Select(d => d.LicenseID));
        }
    }
}
