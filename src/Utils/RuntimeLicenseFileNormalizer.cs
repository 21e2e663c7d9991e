/*
 * Rewrites every existing runtime license file of every installation set into the form
 * RuntimeLicenseFileAccessor produces: lines trimmed and sorted, empty lines dropped, inactive
 * lines prefixed by "# ". Each file gets its own accessor, which is loaded with TryLoad and
 * written back with Save. A file whose load reports failure, including one with any malformed
 * line, is logged and left as it was on disk. Problems with one file are logged and marked in the
 * result while the loop goes on to the next path.
 */
using System;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerGUI.UserMessages;
using System.IO;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.Utils
{
    class RuntimeLicenseFileNormalizer
    {
        /// <summary>
        /// Returns true when the validator forbids changes, or when every listed path existed,
        /// loaded and saved; otherwise false.
        /// </summary>
        internal bool NormalizeAllRuntimeLicenseFiles(ISessionManager sessionManager)
        {
            bool success = true;
            // When the validator forbids changes, no file is touched and the method still reports
            // success.
            if (PreconditionValidator.Instance.CanModifyRuntimeLicenseFiles)
            {
                try
                {
                    // The outer catch covers exceptions from enumerating the session manager's
                    // installation sets and paths. Such an exception ends the whole run, unlike a
                    // failure inside one file.
                    foreach (IInstallationSet installationSet in sessionManager.InstallationSets)
                    {
                        foreach (string path in installationSet.LicenseFilePaths)
                        {
                            FileInfo fi = new FileInfo(path);
                            // Only handle existing files.
                            if (fi.Exists)
                            {
                                try
                                {
                                    // A fresh accessor per file keeps items from different files
                                    // apart, because the accessor never clears its list.
                                    RuntimeLicenseFileAccessor accessor = new RuntimeLicenseFileAccessor();
                                    if (accessor.TryLoad(fi.FullName))
                                    {
                                        if (accessor.Save())
                                        {
                                            MessageHandler.Instance.WriteToLog("Normalized license file:" + fi.FullName, false);
                                        }
                                        else
                                        {
                                            // We cannot do anything. Just write a message.
                                            MessageHandler.Instance.WriteToLog("Failed when saving normalized license file:" + fi.FullName, true);
                                            success = false;
                                        }
                                    }
                                    else
                                    {
                                        MessageHandler.Instance.WriteToLog("Failed loading license file when normalizing:" + fi.FullName, true);
                                        success = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // We cannot do anything. Just write a message.
                                    success = false;
                                    MessageHandler.Instance.WriteExceptionToLog("Internal error when normalizing license files:" + fi.FullName, ex, true);
                                }
                            }
                            else
                            {
                                // We cannot do anything. Just write a message.
                                MessageHandler.Instance.WriteToLog("Normalizing license files: license file does not exist:" + path, true);
                                // A listed path that does not exist counts as a failure, so the
                                // result is false even if every existing file was normalized.
                                success = false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // We cannot do anything. Just write a message.
                    MessageHandler.Instance.WriteExceptionToLog("Internal error mormalizing license files.", ex, true);
                    success = false;
                }
            }

            return success;
        }
    }
}
