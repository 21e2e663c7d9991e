/*
 * Keeps a lazily created single instance that records pending file copies, keyed by source path,
 * and later copies each recorded source file over its target. DemandClone registers a pair only
 * the first time a source path is seen and returns true only then. Later calls for the same source
 * keep the first target and return false. UpdateRcpHilLicFileClone copies every registered pair,
 * and Clear discards them.
 */
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using torneTec.SessionManagerGUI.UserMessages;

    class RcpHilLicenseFileCloner
    {
        static RcpHilLicenseFileCloner theRcpHilLicenseFileCloner;

        /// <summary>
        /// Source path to target path. The target stored first for a source is kept until Clear
        /// runs.
        /// </summary>
        Dictionary<string, string> rcpHilLicFileClone = new Dictionary<string, string>();

        RcpHilLicenseFileCloner()
        {

        }

        internal static RcpHilLicenseFileCloner Instance
        {
            get
            {
                if (theRcpHilLicenseFileCloner == null)
                    theRcpHilLicenseFileCloner = new RcpHilLicenseFileCloner();
                return theRcpHilLicenseFileCloner;
            }
        }

        internal bool DemandClone(string sourcePath, string targetPath)
        {
            bool bRequired = false;
            if (!rcpHilLicFileClone.ContainsKey(sourcePath))
            {
                rcpHilLicFileClone[sourcePath] = targetPath;
                bRequired = true;
            }

            return bRequired;
        }

        internal void Clear()
        {
            this.rcpHilLicFileClone.Clear();
        }

        internal void UpdateRcpHilLicFileClone()
        {
            foreach (String sourcePath in this.rcpHilLicFileClone.Keys)
            {
                try
                {
                    FileInfo fromFile = new FileInfo(sourcePath);
                    // The overwrite flag replaces an existing target file instead of throwing.
                    fromFile.CopyTo(rcpHilLicFileClone[sourcePath], true);
                }
                catch (Exception ex)
                {
                    // A failed copy is only logged, so the loop still copies the remaining
                    // entries.
                    MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed synchonizing license clone for RCP & HIL greater equal 7.2: '{0}' '{1}'", sourcePath, rcpHilLicFileClone[sourcePath]), ex, true);
                }
            }
        }
    }
}
