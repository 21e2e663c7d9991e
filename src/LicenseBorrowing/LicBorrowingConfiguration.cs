/*
 * Checks whether a folder holds the file LicenseBorrowingConfig.xml and remembers it. The
 * constructor runs Initialize at once, so IsValid is fixed after construction. It is true only
 * when the folder search returns exactly one match. A missing or inaccessible folder makes
 * GetFiles throw; the exception is logged and IsValid stays false.
 */
using System;
using System.IO;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseBorrowing
{
    class LicBorrowingConfiguration
    {

        private DirectoryInfo configFolder;
        private FileInfo configFile;
        private bool isValid;

        public LicBorrowingConfiguration(DirectoryInfo configFolder)
        {
            this.configFolder = configFolder;
            Initialize();
        }

        private void Initialize()
        {
            try
            {
                FileInfo[] licBorrowingConfig = configFolder.GetFiles("LicenseBorrowingConfig.xml");
                if (licBorrowingConfig.Length == 1)
                {
                    configFile = licBorrowingConfig[0];
                    isValid = true;
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed initializing license borrowing config.", ex, true);
            }

        }

        #region ACCESSORS

        internal bool IsValid
        {
            get { return isValid; }
        }

        #endregion ACCESSORS
    }
}
