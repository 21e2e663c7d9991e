/*
 * Exercises the MATLAB integration end to end. MatlabRoot lays out fake MATLAB roots on disk and
 * Row wraps each as a UI row. MatlabIntegrationManager registers the roots, integrates them with
 * installation sets and records a preferred one in a store persisted at StoreFile. Every test
 * shares that file and the ApplicationState singleton, so the constructor empties both first. Each
 * SetIntegrated or ClearIntegrated is followed by SaveChanges before a PreferredMatlabHandler call
 * or a newly constructed manager checks the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using torneTec.Common.Matlab;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.MatlabInstallationsView;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;
using Xunit;

namespace InstallationManager.Tests
{
    public class MatlabTests
    {
        /// <summary>
        /// Both architecture flags OR-ed together, passed wherever a test expects every registered
        /// root back from GetMatlabInstallations; ExistingDSMatlabHook is a separate filter for
        /// roots that hold the hook.
        /// </summary>
        private const MatlabPlatformFilter AllPlatforms = MatlabPlatformFilter.Architecture32Bit | MatlabPlatformFilter.Architecture64Bit;

        /// <summary>
        /// Machine-wide path of the persisted integration store, shared by every test in the class;
        /// the validator test writes and deletes it directly to produce corrupt and empty stores.
        /// </summary>
        private static readonly string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec", "InstallationManager", "Data", "MatlabIntegrationInfo.xml");

        /// <summary>
        /// Each test starts with an empty integration store and no rows.
        /// </summary>
        public MatlabTests()
        {
            IMatlabIntegrationInfo store = new MatlabIntegrationManager().MatlabIntegrationInfo;
            store.Clear();
            // SaveChanges follows Clear so the emptied store is written back before the test
            // constructs its own managers.
            store.SaveChanges();
            // The singleton's row lists outlive a test, so both are emptied here as well.
            ApplicationState.Instance.InstallationSetInfos.Clear();
            ApplicationState.Instance.MatlabIntegrationInfos.Clear();
        }

        [Fact]
        public void TheMatlabIntegrationTabAddsAnInstallationTogglesItsHookAndRemovesIt()
        {
            // The row reads these version and release strings back from VersionInfo.xml, as the
            // assertion below checks.
            string root = MatlabRoot("9.5.0.944444", "R2018b");
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            MatlabInstallationInfo row = Row(root);
            // Once registered, the root is listed under AllPlatforms but not under
            // ExistingDSMatlabHook until the hook file exists.
            mim.AddMatlabInstallationAndSave(row.InstallService.MatlabRootFullPath);
            // MatlabRoot makes bin\win64 by default and the row reports "64 Bit"; with no hook
            // yet, the action offered is "Add".
            Assert.Equal(new[] { root, "R2018b", "9.5.0.944444", "64 Bit", "Add" }, new[] { row.MatlabRootDirectory, row.Release, row.MatlabVersion, row.BitVersion, row.ActionText });
            Assert.True(row.IsActionEnabled);
            Assert.Equal(new[] { root }, mim.GetMatlabInstallations(AllPlatforms));
            Assert.Empty(mim.GetMatlabInstallations(MatlabPlatformFilter.ExistingDSMatlabHook));

            // Adding the hook writes dsMatlabHook.m into toolbox\local, after which the hook
            // filter lists the root.
            row.InstallService.AddDsMatlabHook();
            Assert.Equal(new[] { root }, mim.GetMatlabInstallations(MatlabPlatformFilter.ExistingDSMatlabHook));
            Assert.True(File.Exists(Path.Combine(root, "toolbox", "local", "dsMatlabHook.m")));
            Assert.True(row.InstallService.CanRemoveDsMatlabHook);

            // Removing the hook clears the sets integrated with it (ClearAssociatedTornetecProducts).
            mim.MatlabIntegrationInfo.SetIntegrated("/sets/a", root);
            mim.MatlabIntegrationInfo.SaveChanges();
            row.InstallService.RemoveDsMatlabHook();
            // Each set associated with the root is cleared and saved separately; here that is only
            // "/sets/a".
            foreach (string set in mim.GetAssociatedInstallationsSets(root))
            {
                mim.ClearIntegratedAndSave(set, root);
            }

            // A newly constructed manager confirms the clearing, not only mim.
            Assert.False(new MatlabIntegrationManager().IsIntegrated("/sets/a", root));
            Assert.Empty(mim.GetMatlabInstallations(MatlabPlatformFilter.ExistingDSMatlabHook));

            mim.RemoveMatlabInstallationAndSave(root);
            Assert.Empty(new MatlabIntegrationManager().GetMatlabInstallations(AllPlatforms));
        }

        [Fact]
        public void TheMatlabTabOfASetIntegratesAndPrefersMatlabInstallations()
        {
            string folder = TestData.NewFolder();
            string r2018b = MatlabRoot("9.5", "R2018b");
            string r2021a = MatlabRoot("9.10", "R2021a");
            string classicRoot = Path.Combine(folder, "classic");
            Directory.CreateDirectory(classicRoot);
            // The classic set's MatlabRoot.txt names r2018b with a trailing newline; nothing in
            // the store integrates the classic set, and the classic rows below are checked against
            // this file.
            File.WriteAllText(Path.Combine(classicRoot, "MatlabRoot.txt"), r2018b + "\n");
            var server = TestData.StartSessionManager(folder,
                TestData.InstallationSet("RCP and HIL 7.3", Path.Combine(folder, "rcp"), "RCP_HIL", new XAttribute("Version", "7.3"), new XAttribute("IsActive", true)),
                TestData.InstallationSet("Classic", classicRoot, "TORNETEC"));
            InstallationSetInfo set = new InstallationSetInfo(server.InstallationSets.First());
            InstallationSetInfo classic = new InstallationSetInfo(server.InstallationSets.Last());
            // Only the first set goes into ApplicationState; the classic set is used just for the
            // two standalone rows.
            ApplicationState.Instance.InstallationSetInfos.Add(set);

            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            mim.AddMatlabInstallationAndSave(r2018b);
            mim.AddMatlabInstallationAndSave(r2021a);
            // One row per registered root, in the order GetMatlabInstallations returns them; the
            // indexes below rely on r2018b coming first.
            foreach (string root in mim.GetMatlabInstallations(AllPlatforms))
            {
                ApplicationState.Instance.MatlabIntegrationInfos.Add(new MatlabIntegrationInfo(root, set, mim));
            }

            MatlabIntegrationInfo first = ApplicationState.Instance.MatlabIntegrationInfos[0];
            MatlabIntegrationInfo second = ApplicationState.Instance.MatlabIntegrationInfos[1];
            // Release joins the release string with the bitness in parentheses.
            Assert.Equal("R2018b (64 Bit)", first.Release);
            string changed = null;
            // The handler keeps the last property name raised, so the assert proves the setter
            // raises PropertyChanged with its own name.
            first.PropertyChanged += (sender, e) => changed = e.PropertyName;
            first.IsMatlabInstallationConnectable = true;
            Assert.Equal(nameof(first.IsMatlabInstallationConnectable), changed);
            Assert.False(first.IsChecked);
            Assert.True(new MatlabIntegrationInfo(r2018b, classic, mim).IsChecked);
            Assert.False(new MatlabIntegrationInfo(r2021a, classic, mim).IsChecked);

            // "Start products with this MATLAB installation" ticked (what SetIsChecked stores), then
            // the Checked handler.
            first.MatlabIntegration.SetIntegrated(set.RootDirectory, r2018b);
            first.MatlabIntegration.SaveChanges();
            // The first checked root becomes preferred; checking r2021a afterwards leaves the
            // preference on r2018b, as the asserts show.
            new PreferredMatlabHandler().UpdatePreferredMatlabInstallationIfRequired(first);
            second.MatlabIntegration.SetIntegrated(set.RootDirectory, r2021a);
            second.MatlabIntegration.SaveChanges();
            new PreferredMatlabHandler().UpdatePreferredMatlabInstallationIfRequired(second);
            Assert.True(first.IsChecked && second.IsChecked && first.IsPreferred);
            Assert.Equal(r2018b, new MatlabIntegrationManager().GetPreferredMatlabInstallation(set.RootDirectory));

            // The preferred one unticked: the Unchecked handler picks the other.
            first.MatlabIntegration.ClearIntegrated(set.RootDirectory, r2018b);
            first.MatlabIntegration.SaveChanges();
            // IsPreferred is dropped on the unticked row before the handler is asked for a new
            // one, and it picks the remaining checked row, r2021a.
            first.IsPreferred = false;
            new PreferredMatlabHandler().SetNewPreferredMatlabInstallation(first);
            Assert.True(second.IsPreferred);
            Assert.False(first.IsChecked);
            Assert.Equal(r2021a, new MatlabIntegrationManager().GetPreferredMatlabInstallation(set.RootDirectory));
        }

        [Fact]
        public void ARePickOfThePreferredMatlabFlagsOnlyTheRowOfItsOwnSet()
        {
            string folder = TestData.NewFolder();
            string root = MatlabRoot("9.5", "R2018b");
            var server = TestData.StartSessionManager(folder,
                TestData.InstallationSet("RCP and HIL 7.3", Path.Combine(folder, "rcp"), "RCP_HIL", new XAttribute("Version", "7.3")),
                TestData.InstallationSet("TargetLink", Path.Combine(folder, "tl"), "TARGETLINK"));
            InstallationSetInfo set = new InstallationSetInfo(server.InstallationSets.First());
            InstallationSetInfo other = new InstallationSetInfo(server.InstallationSets.Last());
            ApplicationState.Instance.InstallationSetInfos.Add(set);
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            mim.MatlabIntegrationInfo.SetIntegrated(set.RootDirectory, root);
            // The same root is integrated with both sets, so either set could take it as its
            // preferred installation.
            mim.MatlabIntegrationInfo.SetIntegrated(other.RootDirectory, root);
            mim.MatlabIntegrationInfo.SaveChanges();

            // The Installations tab showed the other set last, so its rows are the current ones.
            MatlabIntegrationInfo otherRow = new MatlabIntegrationInfo(root, other, mim);
            // Only the other set's row is in the current list, while set is the one in
            // InstallationSetInfos; the re-pick must store root as preferred for set without
            // flagging this row.
            ApplicationState.Instance.MatlabIntegrationInfos.Add(otherRow);

            new PreferredMatlabHandler().ReInitializePreferredMatlab();
            Assert.Equal(root, mim.GetPreferredMatlabInstallation(set.RootDirectory));
            Assert.False(otherRow.IsPreferred);
        }

        [Fact]
        public void TheValidatorResetsACorruptStoreButNotAnEmptyOne()
        {
            // A well-formed document with the wrong root element: the validator reports the
            // integration as working and deletes the file.
            File.WriteAllText(StoreFile, "<Other/>");
            Assert.True(EvaluatedAgain().IsMatlabIntegrationWorkingProperly);
            Assert.False(File.Exists(StoreFile));

            // An empty file, by contrast, is reported as not working and is kept in place.
            File.WriteAllText(StoreFile, string.Empty);
            Assert.False(EvaluatedAgain().IsMatlabIntegrationWorkingProperly);
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            Assert.False(mim.IsWorkingProperly());
            mim.AddMatlabInstallationAndSave(MatlabRoot("9.5", "R2018b"));
            // Adding an installation over the empty store leaves the file empty.
            Assert.Empty(File.ReadAllText(StoreFile));
            // Deleting the file and clearing the cached verdict again keeps the empty-store result
            // from reaching later tests.
            File.Delete(StoreFile);
            EvaluatedAgain();
        }

        [Fact]
        public void ThePreferredMatlabIsTheHighestVerifiedVersion()
        {
            string folder = TestData.NewFolder();
            var server = TestData.StartSessionManager(folder, TestData.InstallationSet("RCP and HIL 7.3", Path.Combine(folder, "rcp"), "RCP_HIL", new XAttribute("Version", "7.3")));
            InstallationSetInfo set = new InstallationSetInfo(server.InstallationSets.First());
            ApplicationState.Instance.InstallationSetInfos.Add(set);
            string broken = TestData.NewFolder();
            // broken is an empty folder without VersionInfo.xml and becomes the stored preference;
            // the highest version, 9.10 (R2021a), sits second, not last.
            string[] roots = { MatlabRoot("9.5", "R2018b"), MatlabRoot("9.10", "R2021a"), broken, MatlabRoot("9.9", "R2020b") };
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            foreach (string root in roots)
            {
                mim.MatlabIntegrationInfo.SetIntegrated(set.RootDirectory, root);
            }

            mim.MatlabIntegrationInfo.SetPreferredMatlabInstallation(set.RootDirectory, broken);
            mim.MatlabIntegrationInfo.SaveChanges();

            // The invalid preferred root is dropped from the set's associations and R2021a is
            // picked: 9.10 beats 9.9 and 9.5, so versions compare by number, whereas as text "9.9"
            // would sort above "9.10".
            new PreferredMatlabHandler().ReInitializePreferredMatlab();
            Assert.Equal(roots[1], mim.GetPreferredMatlabInstallation(set.RootDirectory));
            Assert.DoesNotContain(broken, mim.GetAssociatedMatlabInstallations(set.RootDirectory));
        }

        [Fact]
        public void MatlabBeforeR2007bAndInvalidRootsCannotBeIntegrated()
        {
            // R2007a (7.4) is refused with the before-R2007b message, R2007b (7.5) is accepted,
            // and so is a later 32-bit release.
            Assert.Contains(Resources.MlInt_MatlabBefore2007b, Row(MatlabRoot("7.4", "R2007a")).IntegrationStatusMessage);
            Assert.True(Row(MatlabRoot("7.5", "R2007b")).IsActionEnabled);
            Assert.True(Row(MatlabRoot("10.0", "R2030a", false)).IsActionEnabled);

            string noBin = MatlabRoot("9.5", "R2018b");
            Directory.Delete(Path.Combine(noBin, "bin"), true);
            // Three invalid roots follow: one without a bin folder, one with an empty release
            // element, and an empty folder with no VersionInfo.xml.
            string noRelease = MatlabRoot("9.5", string.Empty);
            foreach (string root in new[] { noBin, noRelease, TestData.NewFolder() })
            {
                MatlabInstallationInfo row = Row(root);
                Assert.False(row.IsActionEnabled);
                Assert.NotEmpty(row.InstallService.InvalidMatlabInstallationReason);
                // Caption, corruption notice and the specific reason each sit on their own line,
                // and the trailing empty string ends the message with a newline.
                Assert.Equal(string.Join(Environment.NewLine, Resources.MlInt_Caption, Resources.MlInt_CorruptedMatlab, row.InstallService.InvalidMatlabInstallationReason, string.Empty), row.IntegrationStatusMessage);
                Assert.Equal("<information not available>", row.Release);
            }
        }

        /// <summary>
        /// A MATLAB root as a MATLAB installation lays it out.
        /// </summary>
        private static string MatlabRoot(string version, string release, bool is64Bit = true)
        {
            string root = TestData.NewFolder();
            // is64Bit picks win64 or win32 under bin, and toolbox\local is the folder that
            // receives the hook file.
            Directory.CreateDirectory(Path.Combine(root, "bin", is64Bit ? "win64" : "win32"));
            Directory.CreateDirectory(Path.Combine(root, "toolbox", "local"));
            // VersionInfo.xml carries the version and release the rows read; an empty release
            // makes the root invalid.
            new XElement("MathWorks_version_info", new XElement("version", version), new XElement("release", release)).Save(Path.Combine(root, "VersionInfo.xml"));
            return root;
        }

        private static MatlabInstallationInfo Row(string root)
        {
            MatlabInstallationInfo row = new MatlabInstallationInfo(new MatlabIntegrationManager().CreateInstallService(root));
            // InitializeUIState fills the displayed fields, which the tests read straight after.
            row.InitializeUIState();
            return row;
        }

        /// <summary>
        /// The validator keeps its result until Refresh, which needs Windows; this forgets it.
        /// </summary>
        private static PreconditionValidator EvaluatedAgain()
        {
            // Setting the private cache field to null on the singleton makes the next read of
            // IsMatlabIntegrationWorkingProperly evaluate the store again instead of returning the
            // kept result.
            typeof(PreconditionValidator).GetField("isMatlabIntegrationWorkingProperly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(PreconditionValidator.Instance, null);
            return PreconditionValidator.Instance;
        }
    }
}
