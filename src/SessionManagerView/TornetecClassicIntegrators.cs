/*
 * Links or unlinks the current installation set with the MATLAB installation of a classic torneTec
 * set, using a new MatlabIntegrationManager on each call. Every integration operation first looks
 * up the classic set's MATLAB root through TryGetClassicMatlab. When no root is found,
 * IsIntegrated returns false and Integrate and Disintegrate change nothing. The subclasses only
 * pick the product unique name that CanModifyTornetecClassicAccordingly looks for among the
 * classic set's products.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System;
    using System.Linq;
    using torneTec.Common.Matlab;
    using torneTec.SessionManagerGUI.Utils;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Enums;

    /// <summary>
    /// Integrates the current set into a classic torneTec set by integrating it with the classic
    /// set's MATLAB; allowed only while the classic set does not bring the product itself.
    /// </summary>
    internal abstract class TornetecClassicIntegrator : ITornetecClassicIntegrator
    {
        private readonly IInstallationSet classicSet;
        private readonly InstallationSetInfo currentSet;
        private readonly string productUniqueName;

        protected TornetecClassicIntegrator(IInstallationSet classicSet, InstallationSetInfo currentSet, string productUniqueName)
        {
            this.classicSet = classicSet;
            this.currentSet = currentSet;
            this.productUniqueName = productUniqueName;
        }

        public bool IsIntegrated()
        {
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            string matlabRoot;
            return this.TryGetClassicMatlab(mim, out matlabRoot) && mim.IsIntegrated(this.currentSet.RootDirectory, matlabRoot);
        }

        public void Integrate()
        {
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            string matlabRoot;
            // Integration also needs the manager to report that it works properly; otherwise
            // nothing is written. The change is held by the integration info and takes effect only
            // when SaveChanges runs.
            if (this.TryGetClassicMatlab(mim, out matlabRoot) && mim.IsWorkingProperly())
            {
                IMatlabIntegrationInfo integrationInfo = mim.MatlabIntegrationInfo;
                integrationInfo.SetIntegrated(this.currentSet.RootDirectory, matlabRoot);
                integrationInfo.SaveChanges();
            }
        }

        public void Disintegrate()
        {
            MatlabIntegrationManager mim = new MatlabIntegrationManager();
            string matlabRoot;
            if (this.TryGetClassicMatlab(mim, out matlabRoot))
            {
                mim.ClearIntegratedAndSave(this.currentSet.RootDirectory, matlabRoot);
            }
        }

        public bool CanModifyTornetecClassicAccordingly()
        {
            // Names are compared ignoring case, so "TL_Base" in the classic set also blocks the
            // change. A classic set with no products always allows it.
            return !this.classicSet.Products.Any(p => string.Equals(p.UniqueName, this.productUniqueName, StringComparison.OrdinalIgnoreCase));
        }

        private bool TryGetClassicMatlab(MatlabIntegrationManager mim, out string matlabRoot)
        {
            // A lookup that succeeds but yields an empty or blank root counts as no MATLAB found,
            // so no caller passes a blank root on.
            return mim.CreateMatlabQuery().GetMatlabInstallationForClassicTornetecInstallation(this.classicSet.RootDirectory, out matlabRoot)
                && !string.IsNullOrWhiteSpace(matlabRoot);
        }
    }

    /// <summary>
    /// Integrates a TARGETLINK or BLOCKSET set into a classic torneTec set.
    /// </summary>
    internal class TlTornetecClassicIntegrator : TornetecClassicIntegrator
    {
        /// <summary>
        /// A TlBlockset set looks for "tl_blockset"; every other set type looks for "tl_base".
        /// </summary>
        internal TlTornetecClassicIntegrator(IInstallationSet classicSet, InstallationSetInfo currentSet)
            : base(classicSet, currentSet, currentSet.Type == InstallationSetKind.TlBlockset ? "tl_blockset" : "tl_base")
        {
        }
    }

    /// <summary>
    /// Integrates a Model Compare set into a classic torneTec set.
    /// </summary>
    internal class MocTornetecClassicIntegrator : TornetecClassicIntegrator
    {
        internal MocTornetecClassicIntegrator(IInstallationSet classicSet, InstallationSetInfo currentSet)
            : base(classicSet, currentSet, "modelcompare")
        {
        }
    }
}
