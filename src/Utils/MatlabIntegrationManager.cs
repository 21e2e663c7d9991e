/*
 * Wraps one Matlab integration info object, obtained from an install service provider, and gates
 * every query and change on whether that object initialized properly. Each integration method
 * first calls VerifyPreconditions. That method creates the provider and the info object on first
 * use and re-runs Initialize while the state is unknown or good. Once initialization fails, the
 * state latches to false and later calls skip the underlying object. Read methods then return an
 * empty list, an empty string or false, and the "AndSave" methods do nothing; otherwise those
 * methods change the info and call SaveChanges at once.
 */
using torneTec.Common.Matlab;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using System;
using System.Collections.Generic;
namespace torneTec.SessionManagerGUI.Utils
{
    /// <summary>
    /// Manages some of the Matlab integration information.
    /// </summary>
    public class MatlabIntegrationManager
    {
        private torneTec.Common.Matlab.InstallServiceProvider installServiceProvider;
        private torneTec.Common.Matlab.IMatlabIntegrationInfo matlabIntInfo;
        /// <summary>
        /// Tri-state: null before the first check, true after a successful initialization, false
        /// after a failed or throwing one. Only null and true make VerifyPreconditions initialize
        /// again, so false sticks for the life of this instance.
        /// </summary>
        private bool? isWorkingProperly = null;

        internal MatlabIntegrationManager()
        {
            // Running the check here creates the provider before CreateMatlabQuery or
            // CreateInstallService are used, since those two do not call VerifyPreconditions. If
            // creating the provider or the info object throws, the exception leaves the
            // constructor, because those steps sit outside the try block.
            VerifyPreconditions();
        }


        /// <summary>
        /// MATLAB installations can be read from the MatlabIntegrationInfo,
        /// which is stored in a file in the InstallationManager application folder.
        /// This function makes sure that all preconditions for reading matlab 
        /// installation information are given.
        /// </summary>
        private void VerifyPreconditions()
        {
            //create InstallServiceProvider, if not yet done
            if (this.installServiceProvider == null)
            {
                this.installServiceProvider = new torneTec.Common.Matlab.InstallServiceProvider();
            }
            //create MatlabIntegrationInfo, if not yet done
            if (this.matlabIntInfo == null)
            {
                matlabIntInfo = this.installServiceProvider.CreateMatlabIntegrationInfo();
            }

            torneTec.Common.Matlab.MatlabIntegrationErrorCode errorCode;
            string diagnosticText;
            // Initialize is repeated on every call while the state is null or true, so each method
            // works on freshly read information; a false state skips this whole block.
            if (!this.isWorkingProperly.HasValue || this.isWorkingProperly.Value)
            {
                //Initialize
                try
                {
                    matlabIntInfo.Initialize();
                    // The error code and diagnostic text are not kept; only the boolean decides
                    // later behaviour. A false result is logged just once, because later calls no
                    // longer reach this block.
                    isWorkingProperly = matlabIntInfo.IsProperlyInitialized(out errorCode, out diagnosticText);
                    if (!isWorkingProperly.Value)
                    {
                        MessageHandler.Instance.WriteToLog("Matlab integration is not working properly.", true);
                    }
                }
                catch (Exception x)
                {
                    // A throwing Initialize is treated like an improper one, so callers get the
                    // empty or false fallbacks instead of the exception.
                    isWorkingProperly = false;
                    MessageHandler.Instance.WriteExceptionToLog("Internal: Matlab integration is not working properly.", x, true);
                }
            }
        }

        internal torneTec.Common.Matlab.IMatlabIntegrationInfo MatlabIntegrationInfo
        {
            get
            {
                VerifyPreconditions();
                return matlabIntInfo;
            }
        }

        internal torneTec.Common.Matlab.IMatlabQuery CreateMatlabQuery()
        {
            return this.installServiceProvider.CreateMatlabQuery();
        }
        internal torneTec.Common.Matlab.IInstallService CreateInstallService(string path)
        {
            return this.installServiceProvider.CreateInstallService(path);
        }
        internal bool IsWorkingProperly()
        {
            this.VerifyPreconditions();
            // Both the try path and the catch path assign the state, so once the info object
            // exists VerifyPreconditions leaves a value here and Value does not throw.
            return isWorkingProperly.Value;
        }
        #region - Matlab integration information
        internal IList<string> GetAssociatedInstallationsSets(string matlabRoot)
        {
            this.VerifyPreconditions();


            IList<string> associatedInstallationSets;

            // Comparing with true rather than reading Value sends a null state to the fallback
            // path; with a failed integration the caller gets an empty list instead of an error.
            if (this.isWorkingProperly == true)
            {
                associatedInstallationSets = this.matlabIntInfo.GetAssociatedInstallationsSets(matlabRoot);
            }
            else
            {
                associatedInstallationSets = new List<string>();
            }
            return associatedInstallationSets;
        }


        /// <summary>
        /// Gets the associated MATLAB installations.
        /// </summary>
        /// <param name="installationSetRoot">The installation set root.</param>
        /// <returns></returns>
        internal IList<string> GetAssociatedMatlabInstallations(string installationSetRoot)
        {
            this.VerifyPreconditions();



            IList<string> associatedMatlabInstallations;

            if (this.isWorkingProperly == true)
            {
                associatedMatlabInstallations = this.matlabIntInfo.GetAssociatedMatlabInstallations(installationSetRoot);
            }
            else
            {
                associatedMatlabInstallations = new List<string>();
            }

            return associatedMatlabInstallations;
        }

        internal void ClearIntegratedAndSave(string rootDir, string associatedMatlabRoot)
        {
            this.VerifyPreconditions();


            if (this.isWorkingProperly == true)
            {
                this.matlabIntInfo.ClearIntegrated(rootDir, associatedMatlabRoot);
                // SaveChanges follows each change directly, so the stored information is written
                // after every single call rather than batched.
                this.matlabIntInfo.SaveChanges();
            }
        }

        internal bool IsIntegrated(string rootDir, string associatedMatlabRoot)
        {
            this.VerifyPreconditions();


            // Short-circuit evaluation asks the info object only when the integration works;
            // otherwise the answer is false.
            return (this.isWorkingProperly == true) && this.matlabIntInfo.IsIntegrated(rootDir, associatedMatlabRoot);
        }

        /// <summary>
        /// Gets the matlab installations.
        /// </summary>
        internal IList<string> GetMatlabInstallations(MatlabPlatformFilter flags)
        {
            this.VerifyPreconditions();



            IList<string> matlabInstallations;

            if (this.isWorkingProperly == true)
            {
                matlabInstallations = this.matlabIntInfo.GetMatlabInstallations(flags);
            }
            else
            {
                matlabInstallations = new List<string>();
            }

            return matlabInstallations;
        }

        internal void RemoveMatlabInstallationAndSave(string path)
        {
            this.VerifyPreconditions();

            if (this.isWorkingProperly == true)
            {
                this.matlabIntInfo.RemoveMatlabInstallation(path);
                this.matlabIntInfo.SaveChanges();
            }
        }

        internal string GetPreferredMatlabInstallation(string instSetRoot)
        {
            this.VerifyPreconditions();
            // Stays as the result when the integration is not working, since the underlying lookup
            // is then skipped.
            string matlabRootInInstSet =  ""; 
            if (this.isWorkingProperly == true)
            {
                matlabRootInInstSet = this.matlabIntInfo.GetPreferredMatlabInstallation(instSetRoot);
            }
            return matlabRootInInstSet;
        }

        internal void SetPreferredMatlabInstallationAndSave(string instSetRoot, string matlabRoot)
        {
            this.VerifyPreconditions();
            if (this.isWorkingProperly == true)
            {
                this.matlabIntInfo.SetPreferredMatlabInstallation(instSetRoot, matlabRoot);
                this.matlabIntInfo.SaveChanges();
            }
        }
        internal bool IsPreferredMatlabInstallation(string instSetRoot, string matlabRoot)
        {
            this.VerifyPreconditions();

            bool isPreferred = false;
            if (this.isWorkingProperly == true)
            {
                isPreferred = this.matlabIntInfo.IsPreferredMatlabInstallation(instSetRoot, matlabRoot);
            }
            return isPreferred;
        }

        internal void AddMatlabInstallationAndSave(string matlabRoot)
        {
            this.VerifyPreconditions();

            if (this.isWorkingProperly == true)
            {
                this.matlabIntInfo.AddMatlabInstallation(matlabRoot);
                this.matlabIntInfo.SaveChanges();
            }
        }
        #endregion
    }
}
