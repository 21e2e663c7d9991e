/*
 * Manages time-stamped baselines, which are backups of each license file of each installation set.
 * A baseline copies every license file into a LicBackup subfolder, named for the baseline, next to
 * that file. Its annotation is kept in a same-named folder under LicenseConfigBackup in the
 * application data path. CreateBaseline and RefreshBaselines use that annotation folder, which
 * Initialize sets. Initialize also indexes existing annotation folders, rebuilds baselines from
 * LicBackup folders on disk, and creates an initial baseline when none exists. Restore copies
 * files back from the folder for a time stamp. GetLicenseBackupItems lists baselines with their
 * deletable flags set. SyncLicenseBackupWithDisk deletes chosen items and rewrites annotations of
 * others.
 */
namespace torneTec.SessionManagerGUI.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;

    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerInterfaces;

    class LicenseBackupManager
    {
        static LicenseBackupManager theInstance;

        /// <summary>
        /// Number of newest baselines that MarkItemsAsDeletable never lets the user delete.
        /// </summary>
        const Int32 licenseConfigurationBackupThreshold = 10;

        DirectoryInfo licConfigBackup;
        /// <summary>
        /// Annotation folder name to folder. It is filled from disk in Initialize and extended for
        /// each baseline created here.
        /// </summary>
        Dictionary<string, DirectoryInfo> annotationMap = new Dictionary<string, DirectoryInfo>();
        /// <summary>
        /// Baseline by folder name, shared by create, refresh, listing and deletion.
        /// </summary>
        Dictionary<string, LicenseBackupItem> Baselines = new Dictionary<string, LicenseBackupItem>();

        LicenseBackupManager()
        {

        }

        public static LicenseBackupManager Instance
        {
            get
            {
                if (theInstance == null)
                    theInstance = new LicenseBackupManager();
                return theInstance;
            }
        }


        /// <summary>
        /// Returns the baseline's time stamp text, or an empty string when any file failed. The
        /// baseline is registered and its annotation written before copying starts, so it stays
        /// listed even when copies fail.
        /// </summary>
        public string CreateBaseline(string userAnnotation, string toolAnnotation)
        {
            ISessionManager sessionManager = ApplicationState.Instance.SessionManager;
            LicenseBackupItem backup;
            String resultTimeStamp = CreateAndAddBaseLineName(userAnnotation, toolAnnotation, out backup);
            Boolean bIsSuccess = true;
            String path = backup.UniqueName;
            foreach (IInstallationSet set in sessionManager.InstallationSets)
            {
                foreach (String fileName in set.LicenseFilePaths)
                {
                    try
                    {
                        FileInfo sessFileInfo = new FileInfo(fileName);
                        DirectoryInfo sessionDir = sessFileInfo.Directory;
                        // CreateSubdirectory returns the existing folder when it is already
                        // present, so repeated baselines share one LicBackup folder.
                        DirectoryInfo licBackupRoot = sessionDir.CreateSubdirectory("LicBackup");

                        SystemService.AddModifyRightForEveryone(licBackupRoot);

                        // New folders are added to the existing backup "root" directory.
                        DirectoryInfo targetDirInfo = licBackupRoot.CreateSubdirectory(path);
                        backup.AddBackupLocationIfRequired(targetDirInfo);
                        // An existing copy is never overwritten, so a license path listed by
                        // several sets is copied only once. A missing source file leaves an empty
                        // folder and is not counted as a failure.
                        if (!File.Exists(Path.Combine(targetDirInfo.FullName, sessFileInfo.Name)))
                        {
                            SystemService.AddModifyRightForEveryone(targetDirInfo);

                            if (sessFileInfo.Exists)
                            {
                                // Each backup folder holds the copy under the license file's own
                                // name, which Restore looks for.
                                FileInfo fileInfoCopy = sessFileInfo.CopyTo(Path.Combine(targetDirInfo.FullName, sessFileInfo.Name), true);
                                SystemService.AddModifyRightForEveryone(fileInfoCopy);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to create backup for file: '{0}'", fileName), ex, true);
                        bIsSuccess = false;
                    }
                }
            }

            if (!bIsSuccess)
                resultTimeStamp = String.Empty;
            return resultTimeStamp;
        }

        private String CreateAndAddBaseLineName(string userAnnotation, string toolAnnotation, out LicenseBackupItem backup)
        {
            backup = new LicenseBackupItem(DateTime.Now);
            backup.ToolAnnotation = toolAnnotation;
            backup.Annotation = userAnnotation;
            DirectoryInfo di = licConfigBackup.CreateSubdirectory(backup.UniqueName);
            backup.WriteAnnotation(di);
            annotationMap[backup.UniqueName] = di;
            Baselines[backup.UniqueName] = backup;
            // TimeStamp is formatted with the current culture's default DateTime format.
            return backup.TimeStamp.ToString();
        }

        /// <summary>
        /// Copies each license file back from the backup folder matching the time stamp; returns
        /// false when a file could not be restored.
        /// </summary>
        public bool Restore(DateTime timeStamp)
        {
            ISessionManager sessionManager = ApplicationState.Instance.SessionManager;
            // The folder name is derived from the time stamp and must match the LicBackup
            // subfolder created for that baseline.
            String restorePath = LicenseBackupItem.DateTimeToTimeStamp(timeStamp);
            Boolean bIsSuccess = true;

            foreach (IInstallationSet set in sessionManager.InstallationSets)
            {
                foreach (String fileName in set.LicenseFilePaths)
                {
                    try
                    {
                        FileInfo sessionFileInfo = new FileInfo(fileName);
                        SystemService.AddModifyRightForEveryone(sessionFileInfo);
                        DirectoryInfo sessionDir = sessionFileInfo.Directory;
                        // The search pattern has no wildcards, so this returns zero or one folder.
                        DirectoryInfo[] correspondingDirs = sessionDir.GetDirectories("LicBackup");

                        // Each missing level is logged and marks failure, but the loops continue,
                        // so the other files are still restored.
                        if (correspondingDirs.Length == 1)
                        {
                            DirectoryInfo dirInfoLicBackup = correspondingDirs[0];
                            correspondingDirs = dirInfoLicBackup.GetDirectories(restorePath);
                            if (correspondingDirs.Length == 1)
                            {
                                DirectoryInfo dirInfoRestore = correspondingDirs[0];
                                FileInfo[] licFiles = dirInfoRestore.GetFiles(sessionFileInfo.Name);
                                if (licFiles.Length == 1)
                                {
                                    // Overwrites the live license file with the backed-up copy of
                                    // the same name.
                                    licFiles[0].CopyTo(sessionFileInfo.FullName, true);
                                    SystemService.AddModifyRightForEveryone(sessionFileInfo);
                                }
                                else
                                {
                                    MessageHandler.Instance.WriteToLog(String.Format("Could not restore (license.dsp): '{0}''{1}'", set.DisplayName, fileName), true);
                                    bIsSuccess = false;
                                }
                            }
                            else
                            {
                                MessageHandler.Instance.WriteToLog(String.Format("Could not restore: '{0}''{1}''{2}'", set.DisplayName, fileName, restorePath), true);
                                bIsSuccess = false;
                            }
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog(String.Format("Could not restore (LicBackup): '{0}''{1}'", set.DisplayName, fileName), true);
                            bIsSuccess = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to restore file: '{0}'", fileName), ex, true);
                        bIsSuccess = false;
                    }
                }
            }

            return bIsSuccess;
        }

        internal void Initialize()
        {
            try
            {
                DirectoryInfo appData;
                if (ApplicationState.Instance.TryGetAppDataPath(out appData))
                {
                    this.licConfigBackup = appData.CreateSubdirectory("LicenseConfigBackup");
                    // Every subfolder is indexed here, whether or not its name parses as a time
                    // stamp.
                    DirectoryInfo[] allAnnotationDirs = licConfigBackup.GetDirectories();
                    foreach (DirectoryInfo di in allAnnotationDirs)
                    {
                        annotationMap[di.Name] = di;
                    }
                }

                RefreshBaselines();

                // When no LicBackup folder holds a baseline, for example on first start, an
                // initial baseline is taken. Any exception in these steps is logged, so Initialize
                // itself does not throw.
                if (this.Baselines.Count < 1)
                {
                    CreateBaseline(String.Empty, "Initial license backup.");
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to initialize baseline manager.", ex, true);
            }
        }

        internal void RefreshBaselines()
        {
            ISessionManager sessionManager = ApplicationState.Instance.SessionManager;

            foreach (IInstallationSet set in sessionManager.InstallationSets)
            {
                foreach (String fileName in set.LicenseFilePaths)
                {
                    // This method has no exception handling, so errors reach the caller.
                    // Initialize catches and logs them.
                    FileInfo sessionFileInfo = new FileInfo(fileName);
                    SystemService.AddModifyRightForEveryone(sessionFileInfo);
                    DirectoryInfo sessionDir = sessionFileInfo.Directory;
                    DirectoryInfo[] correspondingDirs = sessionDir.GetDirectories("LicBackup");

                    if (correspondingDirs.Length == 1)
                    {
                        DirectoryInfo licBackupDir = correspondingDirs[0];

                        DirectoryInfo[] allLicBackupdirs = licBackupDir.GetDirectories();
                        foreach (DirectoryInfo di in allLicBackupdirs)
                        {
                            LicenseBackupItem baseline = null;


                            // A baseline already found beside another set's license file gets this
                            // folder added as a further location, so one item spans all sets.
                            if (Baselines.ContainsKey(di.Name))
                            {
                                baseline = Baselines[di.Name];
                                baseline.AddBackupLocationIfRequired(di);
                            }
                            else
                            {
                                DateTime? maybeADateTime = LicenseBackupItem.TimeStampToDateTime(di.Name);
                                if (maybeADateTime != null)
                                {
                                    baseline = new LicenseBackupItem(maybeADateTime.Value);
                                    Baselines[di.Name] = baseline;

                                    baseline.AddBackupLocationIfRequired(di);
                                    // Creates the matching annotation folder when it is missing,
                                    // or returns the existing one.
                                    DirectoryInfo targetDirInfo = licConfigBackup.CreateSubdirectory(di.Name);

                                    if (annotationMap.ContainsKey(di.Name))
                                    {
                                        // An indexed annotation folder is read back. Otherwise
                                        // empty annotations are written so the folder holds a
                                        // readable annotation next time.
                                        baseline.ReadAnnotation(targetDirInfo);
                                    }
                                    else
                                    {
                                        baseline.ToolAnnotation = string.Empty;
                                        baseline.Annotation = string.Empty;
                                        baseline.WriteAnnotation(targetDirInfo);
                                    }
                                }
                                else
                                {
                                    // A folder whose name does not parse as a time stamp is
                                    // deleted with its contents. Resetting its own attributes
                                    // first keeps a read-only flag on it from blocking the delete.
                                    di.Attributes = FileAttributes.Normal;
                                    di.Delete(true);
                                }
                             }
                        }
                    }
                }
            }

            return;
        }

        internal String CreateBaseLineUniqueName()
        {
            return LicenseBackupItem.DateTimeToTimeStamp(DateTime.Now);
        }

        internal ObservableCollection<LicenseBackupItem> GetLicenseBackupItems()
        {
            ObservableCollection<LicenseBackupItem> result = new ObservableCollection<LicenseBackupItem>();
            MarkItemsAsDeletable();
            foreach (LicenseBackupItem item in Baselines.Values)
            {
                result.Add(item);
            }
            return result;
        }

        void MarkItemsAsDeletable()
        {
            // The list is keyed by time stamp, so two baselines with equal time stamps make Add
            // throw.
            SortedList<DateTime, LicenseBackupItem> sortedList = new SortedList<DateTime, LicenseBackupItem>();
            foreach (LicenseBackupItem item in Baselines.Values)
            {
                sortedList.Add(item.TimeStamp, item);
            }
            
            // For example, with 13 baselines deleteUntil is 3, so the oldest three (indexes 0 to
            // 2) become deletable and the newest 10 do not. With 10 or fewer baselines,
            // deleteUntil is zero or negative and none is deletable.
            Int32 deleteUntil = this.Baselines.Values.Count - licenseConfigurationBackupThreshold;
            for (Int32 i = 0; i < Baselines.Values.Count; i++)
            {
                // Selection is reset on every listing.
                sortedList.Values[i].IsSelected = false;
                if (i >= deleteUntil)
                {
                    sortedList.Values[i].CanUserDelete = false;
                }
                else
                {
                    sortedList.Values[i].CanUserDelete = true;
                }
            }
        }

        internal void SyncLicenseBackupWithDisk(List<LicenseBackupItem> toBeSynchronized, List<LicenseBackupItem> toBeDeleted)
        {
            foreach (LicenseBackupItem toDelete in toBeDeleted)
            {
                // The item is dropped from both maps before it deletes itself, so a failing Delete
                // still leaves it unlisted.
                Baselines.Remove(toDelete.UniqueName);
                annotationMap.Remove(toDelete.UniqueName);
                toDelete.Delete();
            }

            foreach (LicenseBackupItem syncItem in toBeSynchronized)
            {
                // Rewrites each item's annotation, passing null rather than a folder.
                syncItem.WriteAnnotation(null);
            }
        }
    }
}
