/*
 * Works out which application features must be restricted on this machine and collects a
 * user-facing RestrictionItem for each. Initialize stores the session manager and calls Refresh.
 * Refresh clears the list, resets each cached nullable flag to null, reads its property to
 * recompute it, then adds one restriction per failed check. The checks cover administrator rights,
 * presence and need of the Matlab integration, whether the integration info initializes, write
 * access to license files of the installation sets, user annotation access and a pending-reboot
 * registry key. Properties keep their result until the next Refresh, except the reboot check,
 * which reads the registry on each access.
 */
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.UserMessages;
using System;
using System.IO;
using System.Security.Principal;
namespace torneTec.SessionManagerGUI.Validator
{
    public class PreconditionValidator
    {
        #region Singleton pattern
        /// <summary>
        /// Created on the first read of Instance and reused for every later read.
        /// </summary>
        private static PreconditionValidator theInstance;
        private PreconditionValidator()
        {
        }
        internal static PreconditionValidator Instance
        {
            get
            {
                if (theInstance == null)
                {
                    theInstance = new PreconditionValidator();
                }
                return theInstance;
            }
        }
        #endregion

        /// <summary>
        /// Set only by Initialize. The license-file and Matlab-requirement checks enumerate its
        /// installation sets, so Initialize has to run before those properties are read.
        /// </summary>
        private ISessionManager sessionManager;

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <param name="sessionManager"></param>
        internal void Initialize(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
            Refresh();
        }

        //--LicenseFiles-------------------------------------------------
        //all
        private bool? canModifyRuntimeLicenseFiles = null;
        private bool? canModifyNetworkLicenseConfigFiles = null;
        /// <summary>
        /// Reading either license property computes both flags in one pass, so whichever is read
        /// first also fills the other's cache.
        /// </summary>
        public bool CanModifyRuntimeLicenseFiles
        {
            get
            {
                if (!canModifyRuntimeLicenseFiles.HasValue)
                {
                    DetermineCanModifyLicenseFiles(out canModifyRuntimeLicenseFiles, out canModifyNetworkLicenseConfigFiles);
                }
                return canModifyRuntimeLicenseFiles.Value;
            }
        }
        public bool CanModifyNetworkLicenseConfigFiles
        {
            get
            {
                if (!canModifyNetworkLicenseConfigFiles.HasValue)
                {
                    DetermineCanModifyLicenseFiles(out canModifyRuntimeLicenseFiles, out canModifyNetworkLicenseConfigFiles);
                }
                return canModifyNetworkLicenseConfigFiles.Value;
            }
        }
        /// <summary>
        /// Both results start as true and only ever turn false, so a failure on any single file
        /// flips the matching flag for the whole machine. Example: two installation sets with one
        /// license path each, the first file writable and the second missing, give runtime false
        /// and network true, because a missing license.dat is simply skipped.
        /// </summary>
        private void DetermineCanModifyLicenseFiles(out bool? canModifyRuntimeLicFiles, out bool? canModifyNetLicenseConfigFiles)
        {
            canModifyRuntimeLicFiles = true; //default
            canModifyNetLicenseConfigFiles = true; //default
            try
            {

                foreach (IInstallationSet instSet in this.sessionManager.InstallationSets)
                {
                    foreach (string licPath in instSet.LicenseFilePaths)
                    {
                        //Determine all license files in relative search paths
                        FileInfo licFile = new FileInfo(licPath);
                        // A license path whose file is absent counts as a runtime restriction and
                        // is logged below; nothing here creates the file.
                        if (licFile.Exists)
                        {
                            //Using StreamWriter we can check if file is actually accessible.
                            try
                            {
                                //remove read-only attibute, if file is read-only
                                if ((licFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    // The read-only attribute is cleared on disk before the test,
                                    // so running this check changes the license file's attributes.
                                    // Without this step AppendText would throw for a read-only
                                    // file and the flag would turn false.
                                    licFile.Attributes = licFile.Attributes &~FileAttributes.ReadOnly;
                                }

                                // Opening for append and closing without writing tests write
                                // access while leaving the content unchanged; a denied access
                                // surfaces as an exception and is handled in the catch block
                                // below.
                                using (StreamWriter testStr = licFile.AppendText())
                                {
                                    if (testStr == null)
                                    {
                                        MessageHandler.Instance.WriteToLog("Restriction: license.dsp file has not rw access:" + licFile.FullName, true);
                                        canModifyRuntimeLicFiles = false;
                                    }
                                }
                            }
                            catch (Exception x)
                            {
                                MessageHandler.Instance.WriteExceptionToLog("Restriction: internal error accessing license files:" + licFile.FullName, x, true);
                                    canModifyRuntimeLicFiles = false;
                            }
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog("Restriction: license file does not exist:" + licPath, true);
                                canModifyRuntimeLicFiles = false;
                        }

                        //network license file (license.dat in the same directory):
                        FileInfo netLicConfFile = new FileInfo(licFile.DirectoryName + "\\license.dat");
                        if (netLicConfFile.Exists)
                        {
                            //Using StreamWriter we can check if file is actually accessible.
                            try
                            {
                                //remove read-only attibute, if file is read-only
                                if ((netLicConfFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    netLicConfFile.Attributes = netLicConfFile.Attributes &~FileAttributes.ReadOnly;
                                }

                                using (StreamWriter testStr = netLicConfFile.AppendText())
                                {
                                    if (testStr == null)
                                    {
                                        MessageHandler.Instance.WriteToLog("Restriction: license.dat file has not rw access:" + netLicConfFile.FullName, true);
                                            canModifyNetLicenseConfigFiles = false;
                                    }
                                }
                            }
                            catch (Exception x)
                            {
                                MessageHandler.Instance.WriteExceptionToLog("Restriction: internal error accessing license files:" + netLicConfFile.FullName, x, true);
                                    canModifyNetLicenseConfigFiles = false;
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // A failure while enumerating installation sets or their paths ends the whole
                // check, is logged, and leaves both flags false.
                MessageHandler.Instance.WriteExceptionToLog("Restriction: internal error analysing license file preconditions.", x, true);
                    canModifyRuntimeLicenseFiles = false;
                    canModifyNetLicenseConfigFiles = false;
            }
        }

        //--System-------------------------------------------------------
        internal bool IsSystemRebootRequired
        {
            get
            {
                bool rebootRequired;
                try
                {
                    //Signal a possible restart to the user, by evaluating the specific torneTec registryKey
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\torneTec\\_PendingReboot"))
                    {
                        if (key != null)
                        {
                            key.Close();
                            rebootRequired = true;
                        }
                        else
                        {
                            rebootRequired = false;
                        }
                    }
                }
                catch (Exception x)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Internal: Evaluation of 'system reboot required' failed.", x, true);
                    // A registry read that throws is logged and treated as no pending reboot, so
                    // it adds no restriction.
                    rebootRequired = false;
                }
                return rebootRequired;
            }
        }

        //--DStoolsboxessentialsInst-------------------------------------
        private bool? isTornetecMatlabIntegrationInstalled = null;
        private bool? isTornetecMatlabIntegrationRequired = null;
        public bool IsTornetecMatlabIntegrationRequired
        {
            get
            {
                // Computed once and cached; only Refresh resets it to null.
                if (isTornetecMatlabIntegrationRequired.HasValue)
                {
                    return isTornetecMatlabIntegrationRequired.Value; //<--
                }

                // determine requirement based on installed products                        
                isTornetecMatlabIntegrationRequired = false;//default
                // Example: with set A holding no Matlab-dependent product and set B whose second
                // product depends on Matlab, the loop over A ends with false. The loop over B
                // breaks at its second product, and the outer check then breaks with true. Without
                // any installation sets the default false remains.
                foreach (IInstallationSet instSet in this.sessionManager.InstallationSets)
                {
                    foreach (IProduct product in instSet.Products)
                    {
                        if (product.DependsOnMatlab)
                        {
                            isTornetecMatlabIntegrationRequired = true;//required for an installed product
                            break;
                        }
                    }
                    if ((isTornetecMatlabIntegrationRequired == true)) // stops searching after the first product found dependent on matlab
                    {
                        break;
                    }
                }

                return isTornetecMatlabIntegrationRequired.Value;
            }
        }
        public bool IsTornetecMatlabIntegrationInstalled
        {
            get
            {
                if (isTornetecMatlabIntegrationInstalled.HasValue)
                {
                    return isTornetecMatlabIntegrationInstalled.Value; //<--
                }

                // The default is stored before evaluation, so an exception still leaves a cached
                // false and Value below does not throw.
                isTornetecMatlabIntegrationInstalled = false;//default
                try
                {
                    //True, if installation found.
                    isTornetecMatlabIntegrationInstalled = EvalIsTornetecMatlabIntegrationInstalled();
                }
                catch (Exception x)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Internal: Evaluation of 'isTornetecMatlabIntegrationInstalled' failed.", x, true);
                }

                return isTornetecMatlabIntegrationInstalled.Value;
            }
        }
        /// <summary>
        /// Reports installed only when the "MATLAB Integration Base" folder and at least one
        /// "MATLAB Integration Main*" folder both exist under the common program files torneTec
        /// folder.
        /// </summary>
        private bool EvalIsTornetecMatlabIntegrationInstalled()
        {
            bool isInstalled = false;

            // target path
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
            if (string.IsNullOrWhiteSpace(programFilesX86)) //on 32-bit the ProgramFilesX86 is NULL
            {
                programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            }
            // The folder is looked up under whichever common program files folder was found; if it
            // does not exist the method reports not installed and skips the COM step.
            string tornetecPath = Path.Combine(programFilesX86, "torneTec");
            DirectoryInfo torneTecDir = new DirectoryInfo(tornetecPath);
            if (torneTecDir.Exists)
            {
                string matTargetPath = Path.Combine(tornetecPath, "MATLAB Integration Base");
                DirectoryInfo torneTecMatlabDir = new DirectoryInfo(matTargetPath);
                if (torneTecMatlabDir.Exists)
                {
                    //search in common program files
                    DirectoryInfo[] dsInDirectoryMatlab = torneTecDir.GetDirectories("MATLAB Integration Main*");
                    isInstalled = dsInDirectoryMatlab.Length > 0;
                }

                // The COM server is created whenever the folder exists, independent of the folder
                // result. The instance is discarded and a failure is only logged, so this step
                // never changes the return value. An unregistered ProgID yields a null type, which
                // makes CreateInstance throw and ends in the catch block.
                try
                {
                    //CreateInstance e.g. dsintserv
                    Type myType = Type.GetTypeFromProgID("torneTec.SessionManager.InstallationSetServer");
                    Activator.CreateInstance(myType);
                }
                catch (Exception x)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Internal: Creating COM Server with ProgID 'torneTec.SessionManager.InstallationSetServer' failed.", x, true);
                }
            }

            return isInstalled;
        }

        //--User---------------------------------------------------------
        private bool? hasUserAdminRights = null;
        public bool HasUserAdminRights
        {
            get
            {
                if (!hasUserAdminRights.HasValue)
                {
                    // IsInRole checks the current process token, so under User Account Control an
                    // Administrators group member running unelevated is reported as lacking
                    // rights.
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        WindowsPrincipal principal = new WindowsPrincipal(identity);
                        hasUserAdminRights = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                return hasUserAdminRights.Value;
            }
        }

        /// <summary>
        /// Do all preconditions for modification of the user annotations for selected installation sets hold?
        /// </summary>
        private bool? areUserAnnotationsModifyable = null;
        public bool AreUserAnnotationsModifyable
        {
            get
            {
                if (!areUserAnnotationsModifyable.HasValue)
                {
                    // Delegates to the annotation view's own precondition check and caches its
                    // answer until the next Refresh.
                    areUserAnnotationsModifyable = SessionManagerView.InstallationSetUserAnnotation.VerifyPreconditionsForUserAnnotations();
                }
                return areUserAnnotationsModifyable.Value;
            }
        }
        //-- Matlab-Integration --------------------------------------------
        private bool? isMatlabIntegrationWorkingProperly = null;
        public bool IsMatlabIntegrationWorkingProperly
        {
            get
            {
                if (!isMatlabIntegrationWorkingProperly.HasValue)
                {
                    //default 
                    isMatlabIntegrationWorkingProperly = false;
                    try
                    {
                        // Uses its own freshly created provider and info object, separate from any
                        // MatlabIntegrationManager instance, so the result reflects the stored
                        // information at the time of this check.
                        torneTec.Common.Matlab.InstallServiceProvider installServiceProvider = new Common.Matlab.InstallServiceProvider();
                        torneTec.Common.Matlab.IMatlabIntegrationInfo matlabIntInfo = installServiceProvider.CreateMatlabIntegrationInfo();
                        matlabIntInfo.Initialize();

                        Common.Matlab.MatlabIntegrationErrorCode errorCode;
                        string diagnosticText;
                        // On success the info is saved right away. The flag becomes true only when
                        // the reported code is RESULT_OK, so a proper initialization that reports
                        // another code still counts as not working.
                        if (matlabIntInfo.IsProperlyInitialized(out errorCode, out diagnosticText))
                        {
                            matlabIntInfo.SaveChanges();
                            isMatlabIntegrationWorkingProperly = errorCode == Common.Matlab.MatlabIntegrationErrorCode.RESULT_OK;
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog(string.Format("Failed to initialize MATLAB integration info properly: '{0}' ## '{1}'", errorCode, diagnosticText), true);

                            //remove corrupted MAT file
                            switch (errorCode)
                            {
                                case Common.Matlab.MatlabIntegrationErrorCode.RESULT_OK:
                                    break;
                                case Common.Matlab.MatlabIntegrationErrorCode.ERROR_EMPTY_INFO_FILE:
                                    break;
                                case Common.Matlab.MatlabIntegrationErrorCode.ERROR_NO_INSTALLATION_SET_FOUND:
                                    //throw away the currupted file
                                    matlabIntInfo.Clear();
                                    matlabIntInfo.Initialize();
                                    if (matlabIntInfo.IsProperlyInitialized(out errorCode, out diagnosticText))
                                    {
                                        MessageHandler.Instance.WriteToLog(string.Format("Reset of corrupted MATLAB integration info: '{0}' ## '{1}'", errorCode, diagnosticText), false);
                                        isMatlabIntegrationWorkingProperly = errorCode == Common.Matlab.MatlabIntegrationErrorCode.RESULT_OK;
                                    }
                                    else
                                    {
                                        MessageHandler.Instance.WriteToLog(string.Format("Failed to reinitialize corrupted MATLAB integration info properly: '{0}' ## '{1}'", errorCode, diagnosticText), true);
                                    }
                                    break;
                                case Common.Matlab.MatlabIntegrationErrorCode.ERROR_FILE_INFO_DEVICE:
                                    break;
                                case Common.Matlab.MatlabIntegrationErrorCode.ERROR_FILE_INFO_ACCESS:
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        // Any exception from creation, initialization, saving or the recovery path
                        // ends here, and the flag stays false.
                        MessageHandler.Instance.WriteExceptionToLog("Failed to save to MATLAB Integration Info.", x, true);
                        isMatlabIntegrationWorkingProperly = false;
                    }
                }
                return isMatlabIntegrationWorkingProperly.Value;
            }
        }

        private void AddRestriction(string restriction, string consequence, string solution)
        {
            RestrictionItem ri = new RestrictionItem();
            ri.Initialize(restriction, consequence, solution);
            // Adding to the observable collection raises a change notification for each item, so
            // bound views update as Refresh adds restrictions.
            this.Restrictions.Add(ri);
        }

        internal void Refresh()
        {
            // Clearing first keeps restrictions from piling up across refreshes, so a check that
            // now passes leaves no stale entry.
            Restrictions.Clear();

            // Each flag is reset to null and its property read at once, forcing a new evaluation.
            // The values in v, v2 and v3 are never used; the checks below read the cached fields.
            hasUserAdminRights = null;
            bool v = HasUserAdminRights;

            isTornetecMatlabIntegrationInstalled = null;
            v = IsTornetecMatlabIntegrationInstalled;
            isMatlabIntegrationWorkingProperly = null;
            v = IsMatlabIntegrationWorkingProperly;
            isTornetecMatlabIntegrationRequired = null;
            v = IsTornetecMatlabIntegrationRequired;

            canModifyRuntimeLicenseFiles = null;
            canModifyNetworkLicenseConfigFiles = null;
            // Reading only the runtime property is enough, because its computation also fills the
            // network flag reset just above.
            bool v2 = CanModifyRuntimeLicenseFiles;

            areUserAnnotationsModifyable = null;
            bool v3 = AreUserAnnotationsModifyable;

            // Operator precedence makes this (!hasUserAdminRights) ?? false, with the negation
            // lifted over the nullable, so a null would add no restriction; after the property
            // read above the field holds a value.
            if (!hasUserAdminRights??false)
            {
                MessageHandler.Instance.WriteToLog("Restriction: missing adminitrative rights.", false);
                AddRestriction("The current user '" + Environment.UserName + "' has not administrative privileges.",
                    "Installation Manager functionality requiring administrative privileges is restricted, e.g. activation of installation sets.",
                    "Please contact your system administrator to obtain administrative privileges or torneTec support for further information.");
            }

            // Both conditions are needed: a missing integration is reported only when at least one
            // installed product depends on Matlab.
            if ((isTornetecMatlabIntegrationInstalled == false) && (isTornetecMatlabIntegrationRequired == true)) // "not installed" is not the 'normal' case, if it is the default value (false)
            {
                MessageHandler.Instance.WriteToLog("Restriction: missing torneTec MATLAB integration.", true);
                AddRestriction("torneTec Matlab Integration is not installed.",
                    "Installation Manager functionality required for integrating torneTec Software in MATLAB is disabled.",
                    "Please contact torneTec support.");
            }
            // Unlike the other checks, this one reads the registry live through the property.
            if (IsSystemRebootRequired)
            {
                MessageHandler.Instance.WriteToLog("Restriction: Pending reboot.", false);
                AddRestriction("A system reboot is pending.",
                    "Installation Manager functionality is restricted, e.g. activation of installation sets.",
                    "Reboot the system to resolve the resulting restrictions.");
            }
            if (isMatlabIntegrationWorkingProperly == false)
            {
                //rare case of conflicting access or internal error; default value is false for this variable
                MessageHandler.Instance.WriteToLog("Restriction: MATLAB integration cannot access storage file properly.", true);
                AddRestriction("Failed to obtain information required for connecting torneTec Software with MATLAB installations.",
                    "Installation Manager functionality required for connecting torneTec Software with MATLAB installations is disabled.",
                    "Please contact torneTec support.");
            }
            // Comparing with false rather than reading Value means a null flag adds no restriction
            // instead of throwing.
            if (canModifyRuntimeLicenseFiles == false)//always check the value "false"in this method, cause null shouldn't occur
            {
                //rare case of conflicting access or internal error
                MessageHandler.Instance.WriteToLog("Restriction: Cannot modify license.dsp file.", true);
                AddRestriction("torneTec license runtime support is restricted due to insufficent file access rights.",
                    "Installation Manager functionality is restricted.",
                    "Please contact torneTec support.");

            }
            if (canModifyNetworkLicenseConfigFiles == false)//same like above
            {
                //rare case of conflicting access or internal error
                MessageHandler.Instance.WriteToLog("Restriction: Cannot modify license.dat file.", true);
                AddRestriction("torneTec network license support (server config) is restricted.",
                    "Installation Manager functionality is restricted due to insufficent file access rights.",
                    "Please contact torneTec support.");

            }

            if (areUserAnnotationsModifyable == false) //normal value for this variable is "true" 
            {
                //rare case of conflicting access or internal error
                MessageHandler.Instance.WriteToLog("Restriction: Cannot modify user annotations of installation sets.", true);
                AddRestriction("The modification of an installation set's user annotation is disabled.",
                    "Installation Manager functionality is restricted due to insufficent file access rights.",
                    "Please contact torneTec support.");
            }
        }

        /// <summary>
        /// True, if there are restrictions.
        /// </summary>
        internal bool HasRestrictions
        {
            get
            {
                // Reflects only the list built by the most recent Refresh; later changes on the
                // machine show up only after the next Refresh.
                return this.Restrictions.Count > 0;
            }
        }

        /// <summary>
        /// The list of current restrictions.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RestrictionItem> Restrictions
        {
            get
            {
                return this.restrictions;
            }
        }
        /// <summary>
        /// Created together with the instance, so the first Refresh can clear and fill it without a
        /// null check.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RestrictionItem> restrictions = new System.Collections.ObjectModel.ObservableCollection<RestrictionItem>();
    }
}
