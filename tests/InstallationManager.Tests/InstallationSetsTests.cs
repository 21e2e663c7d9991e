/*
 * Writes installation-set data through TestData, starts a session manager over it, and checks the
 * GUI wrappers built on its sets. These cover category names, the static product table, activation
 * rules, offers to integrate with a classic set, per-user annotations and the precondition
 * validator. Each test works in a new folder of its own. Reload builds a second, fresh server, so
 * the later checks look past the objects the test acted on.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerGUI.XMLDataProvider;
using torneTec.SessionManagerInterfaces;
using Xunit;

namespace InstallationManager.Tests
{
    public class InstallationSetsTests
    {
        /// <summary>
        /// The display name is the unique name in upper case, so "tl_base" shows as "TL_BASE" in
        /// the product table.
        /// </summary>
        private static XElement Product(string uniqueName, string version = "1.0", bool dependsOnMatlab = false)
        {
            return new XElement("Product", new XAttribute("UniqueName", uniqueName), new XAttribute("DisplayName", uniqueName.ToUpper()),
                new XAttribute("Version", version), new XAttribute("DependsOnMatlab", dependsOnMatlab));
        }

        /// <summary>
        /// The tests index this array in the order the sets were passed to StartSessionManager, so
        /// they rely on the server keeping that order.
        /// </summary>
        private static InstallationSetInfo[] Infos(ISessionManager server)
        {
            return server.InstallationSets.Select(s => new InstallationSetInfo(s)).ToArray();
        }

        /// <summary>
        /// Returns null when no set has the display name; the removal check relies on this.
        /// </summary>
        private static IInstallationSet Reload(string displayName)
        {
            InstallationSetServer server = new InstallationSetServer();
            server.Initialize();
            return server.InstallationSets.SingleOrDefault(s => s.DisplayName == displayName);
        }

        [Fact]
        public void SetsAreGroupedByTheCategoryOfTheirKind()
        {
            string folder = TestData.NewFolder();
            ISessionManager server = TestData.StartSessionManager(folder,
                TestData.InstallationSet("Release", "/r", "TORNETEC"),
                TestData.InstallationSet("RCP", "/rcp", "RCP_HIL"),
                TestData.InstallationSet("TL", "/tl", "Tl"),
                TestData.InstallationSet("BS", "/bs", "BLOCKSET"),
                TestData.InstallationSet("Other", "/o", "COD_MM"));
            // Each type string maps to a category. An unlisted type such as "COD_MM" lands in the
            // general category, and "Tl" counts as TargetLink.
            Assert.Equal(new[] { "torneTec Release", "RCP & HIL", "TargetLink", "TargetLink Blockset Standalone", "torneTec General" },
                Infos(server).Select(i => i.CategoryDisplayName));
        }

        [Fact]
        public void ProductsTabShowsTheProductsOfTheSelectedSet()
        {
            string folder = TestData.NewFolder();
            InstallationSetInfo[] infos = Infos(TestData.StartSessionManager(folder,
                TestData.InstallationSet("A", "/a", "TARGETLINK", Product("tl_base", "4.1"), Product("tl_blockset", "4.2")),
                TestData.InstallationSet("B", "/b", "MCT", Product("modelcompare"))));

            // ReInit replaces the static Table with the given set's products in their order, and
            // Clear empties it. The table is static, so its contents outlive this test unless
            // cleared.
            ProductViewModel.ReInit(infos[0]);
            Assert.Equal(new[] { "TL_BASE 4.1", "TL_BLOCKSET 4.2" }, ProductViewModel.Table.Select(p => p.DisplayName + " " + p.Version));
            ProductViewModel.ReInit(infos[1]);
            Assert.Equal("MODELCOMPARE", Assert.Single(ProductViewModel.Table).DisplayName);
            ProductViewModel.Clear();
            Assert.Empty(ProductViewModel.Table);
        }

        [Fact]
        public void ActionsGoThroughTheServerAndActivateOneRcpHilOrClassicSetOnly()
        {
            string folder = TestData.NewFolder();
            // "RCP 1" and "TL" start active. TL's FactorySettings say inactive, so restoring
            // factory settings further down turns it off.
            InstallationSetInfo[] infos = Infos(TestData.StartSessionManager(folder,
                TestData.InstallationSet("RCP 1", "/rcp1", "RCP_HIL", new XAttribute("IsActive", true)),
                TestData.InstallationSet("Release", "/r", "Classic"),
                TestData.InstallationSet("TL", "/tl", "TARGETLINK", new XAttribute("IsActive", true),
                    new XElement("FactorySettings", new XAttribute("IsActive", false)))));
            InstallationSetInfo release = infos[1];

            // A set of type "Classic" counts as RCP & HIL here. It starts inactive, so only
            // activation is offered.
            Assert.True(release.IsRCPAndHIL && release.CanActivate && !release.CanDeactivate);
            // Activating it turns off the other active RCP & HIL set ("RCP 1") but leaves the
            // active TargetLink set as it was.
            release.InstallationSet.Activate();
            Assert.True(Reload("Release").IsActive);
            Assert.False(Reload("RCP 1").IsActive);
            Assert.True(Reload("TL").IsActive);
            // The flags follow the set's current state without the infos being rebuilt.
            Assert.True(!release.CanActivate && release.CanDeactivate);

            release.InstallationSet.Deactivate();
            Assert.False(Reload("Release").IsActive);

            Assert.Equal("yes", infos[2].Active);
            infos[2].InstallationSet.RestoreToFactorySettings();
            Assert.False(Reload("TL").IsActive);
            Assert.Equal("no", infos[2].Active);

            Assert.True(infos[2].CanRemove);
            // Remove deletes the set from the data, so a fresh server finds no set with that name.
            infos[2].Remove();
            Assert.Null(Reload("TL"));
        }

        [Fact]
        public void ClassicIntegrationIsOfferedWhereTheClassicSetLacksTheProduct()
        {
            string folder = TestData.NewFolder();
            ISessionManager server = TestData.StartSessionManager(folder,
                TestData.InstallationSet("Release TL", "/r1", "TORNETEC", Product("TL_Base")),
                TestData.InstallationSet("Release Blockset", "/r2", "ClassicInstallationSet", Product("tl_blockset")),
                TestData.InstallationSet("Release MC", "/r3", "Classic", Product("modelcompare")),
                TestData.InstallationSet("TL", "/tl", "TargetLinkInstallationSet", new XAttribute("Version", "3.2")),
                TestData.InstallationSet("BS", "/bs", "TlBlockset"),
                TestData.InstallationSet("MC", "/mc", "Moc", new XAttribute("Version", "2.2")),
                TestData.InstallationSet("RCP", "/rcp", "RCP_HIL"));
            // The first three sets are classic sets under three different type spellings, and each
            // holds one product.
            IInstallationSet[] classics = server.InstallationSets.Take(3).ToArray();
            InstallationSetInfo[] infos = Infos(server);
            InstallationSetInfo tl = infos[3], bs = infos[4], mc = infos[5];

            // Each of the three non-classic sets pairs with each of the three classic sets, giving
            // 3 × 3 = 9 infos. An RCP & HIL set as the current set is rejected with
            // ArgumentException.
            Assert.Equal(9, new[] { tl, bs, mc }.SelectMany(current => classics.Select(c => new TornetecClassicInfo(c, current))).Count());
            Assert.Throws<ArgumentException>(() => new TornetecClassicInfo(classics[0], infos[6]));

            // Each row follows one non-classic set across the three classic sets. Integration is
            // offered only where the classic set lacks the matching product: TL is not offered for
            // "Release TL", which holds "TL_Base" (the case of the name does not matter).
            Assert.Equal(new[] { false, true, true }, classics.Select(c => new TlTornetecClassicIntegrator(c, tl).CanModifyTornetecClassicAccordingly()));
            Assert.Equal(new[] { true, false, true }, classics.Select(c => new TlTornetecClassicIntegrator(c, bs).CanModifyTornetecClassicAccordingly()));
            Assert.Equal(new[] { true, true, false }, classics.Select(c => new MocTornetecClassicIntegrator(c, mc).CanModifyTornetecClassicAccordingly()));
            // Version 3.2 is below 3.3, while 2.2 is not below 2.2.
            Assert.True(tl.IsTLLess33);
            Assert.False(mc.IsMOCLess22);
        }

        [Fact]
        public void UserAnnotationsSurviveSaveAndLoad()
        {
            string folder = TestData.NewFolder();
            // The annotation file is placed under XDG_CONFIG_HOME, here the test folder, as the
            // path below shows.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            ISessionManager server = TestData.StartSessionManager(folder,
                TestData.InstallationSet("A", "/a", "TARGETLINK"), TestData.InstallationSet("B", "/b", "MCT"));
            string annotationFile = Path.Combine(folder, "torneTec", "InstallationManager", "Settings.prj");

            InstallationSetInfo[] infos = Infos(server);
            // Loading creates the file when none exists yet.
            InstallationSetUserAnnotation.LoadUserAnnotations(infos);
            Assert.True(File.Exists(annotationFile));
            infos[1].Hide = true;
            // Only the second set is hidden. After the infos are rebuilt and reloaded, that flag
            // comes back while the first set stays visible.
            InstallationSetUserAnnotation.SaveUserAnnotations(infos);

            infos = Infos(server);
            InstallationSetUserAnnotation.LoadUserAnnotations(infos);
            Assert.Equal(new[] { false, true }, infos.Select(i => i.Hide));
            Assert.True(InstallationSetUserAnnotation.VerifyPreconditionsForUserAnnotations());
        }

        [Fact]
        public void CorruptedOrUnwritableAnnotationFileIsHandled()
        {
            string folder = TestData.NewFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            InstallationSetInfo[] infos = Infos(TestData.StartSessionManager(folder, TestData.InstallationSet("A", "/a", "TARGETLINK")));
            string annotationFile = Path.Combine(folder, "torneTec", "InstallationManager", "Settings.prj");
            Directory.CreateDirectory(Path.GetDirectoryName(annotationFile));
            // The file is not well-formed XML.
            File.WriteAllText(annotationFile, "<not annotations");

            // Loading replaces the unreadable content with a file that holds the set's build GUID.
            InstallationSetUserAnnotation.LoadUserAnnotations(infos);
            Assert.Contains(infos[0].InstallationSet.BuildGuid.ToString(), File.ReadAllText(annotationFile));

            File.Delete(annotationFile);
            // A directory standing at the file's path makes the preconditions fail.
            Directory.CreateDirectory(annotationFile);
            Assert.False(InstallationSetUserAnnotation.VerifyPreconditionsForUserAnnotations());
        }

        /// <summary>
        /// A validator over the sets. Its Refresh stops at the administrator check, which runs on
        /// Windows only, so its Restrictions stay empty elsewhere; the checks below are its own.
        /// </summary>
        private static PreconditionValidator Validator(string folder, params XElement[] sets)
        {
            ISessionManager server = TestData.StartSessionManager(folder, sets);
            // Creates a separate instance through reflection, allowing non-public constructors, so
            // the shared PreconditionValidator.Instance is not touched.
            PreconditionValidator validator = (PreconditionValidator)Activator.CreateInstance(typeof(PreconditionValidator), true);
            try
            {
                validator.Initialize(server);
            }
            catch (PlatformNotSupportedException)
            {
            }
            return validator;
        }

        [Fact]
        public void ValidatorChecksTheLicenseFilesAndMatlabProductsOfTheSets()
        {
            string folder = TestData.NewFolder();
            string licenseFile = Path.Combine(folder, "license.dsp");
            File.WriteAllText(licenseFile, "");

            PreconditionValidator validator = Validator(folder,
                TestData.InstallationSet("A", "/a", "RCP_HIL", new XElement("LicenseFile", licenseFile), Product("rti")));
            // The only license file exists and can be written, and the one product does not depend
            // on Matlab.
            Assert.True(validator.CanModifyRuntimeLicenseFiles);
            Assert.False(validator.IsTornetecMatlabIntegrationRequired);

            // The running program's file cannot be opened for writing, not even by root.
            validator = Validator(folder,
                TestData.InstallationSet("A", "/a", "RCP_HIL", new XElement("LicenseFile", licenseFile)),
                TestData.InstallationSet("B", "/b", "TARGETLINK", new XElement("LicenseFile", Environment.ProcessPath), Product("tl_base", dependsOnMatlab: true)));
            // One license file that cannot be written makes the whole flag false. One product with
            // DependsOnMatlab true makes the integration required.
            Assert.False(validator.CanModifyRuntimeLicenseFiles);
            Assert.True(validator.IsTornetecMatlabIntegrationRequired);

            // A license file that does not exist also makes the flag false.
            validator = Validator(folder, TestData.InstallationSet("A", "/a", "RCP_HIL", new XElement("LicenseFile", licenseFile + ".missing")));
            Assert.False(validator.CanModifyRuntimeLicenseFiles);
        }
    }
}
