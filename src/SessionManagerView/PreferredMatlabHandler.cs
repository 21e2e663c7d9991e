/*
 * Maintains which associated MATLAB installation is preferred for each installation set,
 * delegating storage and verification to a MatlabIntegrationManager. ReInitializePreferredMatlab
 * walks the installation sets that have a preferred MATLAB. When the stored choice is empty or
 * fails verification, it picks a new one. The picker verifies each associated installation, clears
 * those that fail or throw, and keeps the highest version. It then saves that choice and flags the
 * matching integration entry in ApplicationState. The remaining members query or save the
 * preferred installation for a given set or integration entry.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System.Collections.Generic;

    using torneTec.Common.Matlab;
    using torneTec.SessionManagerGUI.Utils;

    internal class PreferredMatlabHandler
    {
        /// <summary>
        /// A default manager is created here, and the second constructor replaces it with a
        /// supplied one.
        /// </summary>
        MatlabIntegrationManager mim = new MatlabIntegrationManager();

        internal PreferredMatlabHandler() { }

        internal PreferredMatlabHandler(MatlabIntegrationManager mim)
        {
            this.mim = mim;
        }

        internal void ReInitializePreferredMatlab()
        {
            foreach (InstallationSetInfo setInfo in ApplicationState.Instance.InstallationSetInfos)
            {
                if (setInfo.HasPreferredMatlab)
                {
                    string preferredMatlabRoot = mim.GetPreferredMatlabInstallation(setInfo.RootDirectory);
                    if (string.IsNullOrEmpty(preferredMatlabRoot))
                    {
                        // An empty stored choice means no preferred installation is recorded, so a
                        // new one is chosen from the set's associated installations.
                        SetNewPreferredMatlabInstallation(setInfo);
                    }
                    else
                    {
                        IInstallService installService = mim.CreateInstallService(preferredMatlabRoot);
                        if (!installService.VerifyMatlabInstallation())
                        {
                            // The stored choice no longer verifies, so its integration is cleared
                            // and saved before a replacement is picked.
                            mim.ClearIntegratedAndSave(setInfo.RootDirectory, preferredMatlabRoot);
                            SetNewPreferredMatlabInstallation(setInfo);
                        }
                    }
                }
            }
        }

        private void SetNewPreferredMatlabInstallation(InstallationSetInfo instSet)
        {
            string rootDir = instSet.RootDirectory;
            IMatlabQuery query = mim.CreateMatlabQuery();
            IList<string> matlabPaths = mim.GetAssociatedMatlabInstallations(rootDir);
            // The best verified candidate so far. It stays null until the first installation
            // passes verification.
            IInstallService tmppick = null;
            foreach (string matlabPath in matlabPaths)
            {
                try
                {
                    IInstallService tmp = mim.CreateInstallService(matlabPath);
                    if (tmp.VerifyMatlabInstallation())
                    {
                        if (tmppick == null)
                        {
                            tmppick = tmp;
                        }
                        else
                        {
                            // A candidate replaces the pick only when its short version is
                            // strictly greater. With equal versions, the one listed earlier stays
                            // chosen.
                            if (query.IsSourceVersionGreaterDestinationVersion(tmp.MatlabVersionShort, tmppick.MatlabVersionShort))
                            {
                                tmppick = tmp;
                            }
                        }
                    }
                    else
                    {
                        mim.ClearIntegratedAndSave(rootDir, matlabPath);
                    }
                }
                catch
                {
                    // An exception while creating or verifying a service is treated like a failed
                    // verification, and that integration is cleared.
                    mim.ClearIntegratedAndSave(rootDir, matlabPath);
                }
            }

            // When nothing verified, nothing is saved and no entry is flagged preferred.
            if (tmppick != null)
            {
                mim.SetPreferredMatlabInstallationAndSave(rootDir, tmppick.MatlabRootFullPath);
                foreach (MatlabIntegrationInfo info in ApplicationState.Instance.MatlabIntegrationInfos)
                {
                    // Paths are compared case-insensitively; only the first matching integration
                    // of this set is flagged preferred.
                    if (0 == string.Compare(tmppick.MatlabRootFullPath, info.MatlabRootDirectory, true)
                        && 0 == string.Compare(rootDir, info.InstallationSet.RootDirectory, true))
                    {
                        info.IsPreferred = true;
                        break;
                    }
                }
            }
        }

        internal void UpdatePreferredMatlabInstallationIfRequired(MatlabIntegrationInfo info)
        {
            bool preferredExists = false;
            // Scans entries of every installation set, not just the one of info. A preferred flag
            // on any entry anywhere prevents the update.
            foreach (MatlabIntegrationInfo anInfo in ApplicationState.Instance.MatlabIntegrationInfos)
            {
                if (anInfo.IsPreferred)
                {
                    preferredExists = true;
                    break;
                }
            }
            if (!preferredExists)
            {
                // The choice is saved before the in-memory flag is set.
                SetPreferredMatlabInstallationAndSave(info);
                info.IsPreferred = true;
            }
        }

        internal void SetNewPreferredMatlabInstallation(MatlabIntegrationInfo info)
        {
            // Picks afresh among all installations of the entry's set, so the result need not be
            // the passed entry itself.
            SetNewPreferredMatlabInstallation(info.InstallationSet);
        }

        internal bool IsPreferredMatlabInstallation(InstallationSetInfo instSet, IInstallService installService)
        {
            return mim.IsPreferredMatlabInstallation(instSet.RootDirectory, installService.MatlabRootFullPath);
        }

        internal void SetPreferredMatlabInstallationAndSave(InstallationSetInfo instSet, IInstallService installService)
        {
            mim.SetPreferredMatlabInstallationAndSave(instSet.RootDirectory, installService.MatlabRootFullPath);
        }

        internal void SetPreferredMatlabInstallationAndSave(MatlabIntegrationInfo info)
        {
            mim.SetPreferredMatlabInstallationAndSave(info.InstallationSet.RootDirectory, info.InstallService.MatlabRootFullPath);
        }
    }
}
