/*
 * Singleton that stores license key files under the common application data folder. Each item gets
 * its own subfolder named by a new GUID, holding the copied file and a KeyStoreData.xml that
 * describes it. Two static dictionaries mirror that folder: one holds items by uuid, and the other
 * holds items by MD5 checksum so that duplicate content can be detected. Initialize must run first
 * because it sets KeyStoreRoot; it then starts background workers that rebuild the cache from disk
 * and fill view models. Add and both Clear methods change the disk and both dictionaries together.
 * Export zips the folder, and ImportReplaceKeyStore replaces its content but does not reload the
 * dictionaries.
 */
namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Windows;

    using torneTec.SessionManagerGUI.LicenseInfoView;
    using torneTec.SessionManagerGUI.Properties;


    using ICSharpCode.SharpZipLib.Zip;

    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerInterfaces.Enums;

    /// <summary>
    /// Singelton class representing keystore for license key files (activation request file (*.ar) and activation response file (*.hwl, *.crf))
    /// </summary>
    public class KeyStore
    {
        /// <summary>
        /// Name of the per-item data file. ReadKeystoreToCache deletes any item subfolder that
        /// lacks it.
        /// </summary>
        private const string keyStoreDataFile = "KeyStoreData.xml";
        /// <summary>
        /// Created lazily on the first access to Instance.
        /// </summary>
        private static KeyStore theKeyStore = null;
        /// <summary>
        /// Keyed by Uuid. For items created by Add, the Uuid is also the item's folder name.
        /// </summary>
        private static Dictionary<string, KeyStoreItem> KeyStoreItems = new Dictionary<string, KeyStoreItem>();
        /// <summary>
        /// Keyed by Checksum. Add looks up a new file's checksum here to find identical content
        /// that is already stored.
        /// </summary>
        private static Dictionary<string, KeyStoreItem> UniqueKeyStoreFiles = new Dictionary<string, KeyStoreItem>();

        /// <summary>
        /// KeyStoreRoot stays null and Initialized stays false until Initialize runs.
        /// </summary>
        private KeyStore()
        {
            this.KeyStoreRoot = null;
            this.Initialized = false;
        }

        public static KeyStore Instance
        {
            get
            {
                if (null == theKeyStore)
                {
                    theKeyStore = new KeyStore();
                }

                return theKeyStore;
            }
        }

        /// <summary>
        /// Set only by Initialize. While it is null, methods that use it fail inside their try
        /// blocks and log the error.
        /// </summary>
        public DirectoryInfo KeyStoreRoot { get; private set; }

        /// <summary>
        /// Gets a copy of the item of the keystore.
        /// </summary>
        public IList<KeyStoreItem> Items
        {
            get
            {
                // Returns a new list, so callers cannot change the dictionary through it; the
                // order follows the dictionary's enumeration and is not guaranteed.
                return new List<KeyStoreItem>(KeyStoreItems.Values);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the keystore is initialized.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Initializes the KeyStore and sets the local cache content.
        /// </summary>
        /// <returns>Returns <see langword="true"/> if keystore was initialized succesfully.</returns>
        public bool Initialize()
        {
            // The return value reflects only creating the keystore folder. The three cache loads
            // run in background workers and finish after this method returns; only the keystore
            // load sets Initialized, and the others only log their outcome.
            bool result = true;
            try
            {
                var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var dataFolderInfo = new DirectoryInfo(appDataFolder);
                // CreateSubdirectory returns an existing folder unchanged, so repeated calls reuse
                // CommonApplicationData\torneTec\InstallationManager\LicenseKeyStore\Current.
                DirectoryInfo torneTecDir = dataFolderInfo.CreateSubdirectory("torneTec");
                DirectoryInfo imDir = torneTecDir.CreateSubdirectory("InstallationManager");
                DirectoryInfo keyStoreDir = imDir.CreateSubdirectory("LicenseKeyStore");
                DirectoryInfo currentDir = keyStoreDir.CreateSubdirectory("Current");

                this.KeyStoreRoot = currentDir;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to create keystore folder.", ex, true);
                result = false;
            }

            // The MAC address cache is read synchronously even if folder creation failed. Its
            // failure is only logged and does not change the result.
            if (!MacAddressViewModel.ReadToCache())
            {
                MessageHandler.Instance.WriteToLog(string.Format("Reading MAC Addresses to cache failed."), true);
            }

            if (result)
            {
                try
                {
                    // This local is captured by both handlers: DoWork can set it false, and the
                    // completed handler reads it after the work finishes.
                    var success = true;
                    // The three workers are started back to back and may run at the same time;
                    // nothing orders them. RunWorkerCompleted is raised through the
                    // synchronization context captured at start, which is normally the UI thread.
                    this.DoWorkAsyncronously(
                        (a, b) =>
                        {
                            if (ReadKeystoreToCache())
                            {
                                // Items is read again after the reload so that every cached item
                                // is passed to KeyDiskViewModel.
                                foreach (var item in KeyStore.Instance.Items)
                                {
                                    KeyDiskViewModel.Add(item);
                                }
                            }
                            else
                            {
                                success = false;
                            }
                        },
                        (a, b) =>
                        {
                            // An exception thrown in DoWork arrives in the completed event args;
                            // when WorkerFailed reports it, the load counts as failed.
                            if (MessageHandler.Instance.WorkerFailed(b, "Reading keystore to cache threw."))
                            {
                                success = false;
                            }

                            // Initialized is false right after Initialize returns and becomes true
                            // only when this worker completes without failure.
                            this.Initialized = success;
                            if (success)
                            {
                                MessageHandler.Instance.WriteToLog(string.Format("Finished reading keystore to cache."));
                            }
                            else
                            {
                                MessageHandler.Instance.WriteToLog(string.Format("Failed reading keystore to cache."));
                            }
                        });
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed reading keystore to cache.", ex);
                }
            }

            if (result)
            {
                try
                {
                    var success = true;
                    this.DoWorkAsyncronously(
                        (a, b) =>
                            {
                                if (!this.ReadRuntimeLicensesToCache())
                                {
                                    success = false;
                                }
                            },
                        (a, b) =>
                            {
                                if (MessageHandler.Instance.WorkerFailed(b, "Reading license files to cache threw."))
                                {
                                    success = false;
                                }

                                if (success)
                                {
                                    MessageHandler.Instance.WriteToLog(string.Format("Finished reading license files to cache."));
                                }
                                else
                                {
                                    MessageHandler.Instance.WriteToLog(string.Format("Failed reading license files to cache."));
                                }
                            });
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed reading license files to cache.", ex);
                }

                if (result)
                {
                    try
                    {
                        var success = true;
                        this.DoWorkAsyncronously(
                            (a, b) =>
                            {
                                if (!this.ReadNetworkLicensesToCache())
                                {
                                    success = false;
                                }
                            },
                            (a, b) =>
                            {
                                if (MessageHandler.Instance.WorkerFailed(b, "Reading network license files to cache threw."))
                                {
                                    success = false;
                                }

                                if (success)
                                {
                                    MessageHandler.Instance.WriteToLog(string.Format("Finished reading license files to cache."));
                                }
                                else
                                {
                                    MessageHandler.Instance.WriteToLog(string.Format("Failed reading license files to cache."));
                                }
                            });
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed reading license files to cache.", ex);
                    }
                }
            }

            return result;
        }

        private bool ReadNetworkLicensesToCache()
        {
            // Delegates to the view model, passing the session manager from ApplicationState.
            return (NetLicenseViewModel.ReadToCache(ApplicationState.Instance.SessionManager));
        }

        private bool ReadRuntimeLicensesToCache()
        {
            return (RuntimeLicenseViewModel.ReadToCache(ApplicationState.Instance.SessionManager));
        }

        /// <summary>
        /// Creates a new BackgroundWorker on each call, attaches both handlers and starts it. The
        /// method returns at once without waiting for the work.
        /// </summary>
        private void DoWorkAsyncronously(DoWorkEventHandler doWork, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += doWork;
            worker.RunWorkerCompleted += runWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Gets a keystore item by id.
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <returns>The keystore item or null if item not found.</returns>
        public KeyStoreItem GetById(string id)
        {
            // A null or blank id returns null without a lookup, so ContainsKey is never called
            // with null.
            if (!string.IsNullOrWhiteSpace(id) && KeyStoreItems.ContainsKey(id))
            {
                return KeyStoreItems[id];
            }

            return null;
        }

        /// <summary>
        /// Add the file or folder to the keystore.
        /// </summary>
        /// <param name="path">The full path to the file or folder.</param>
        /// <param name="foundDuplicate">Specifies if a duplicate has been found.</param>
        /// <returns>Returns the unique identifier of the added file or folder.</returns>
        public string Add(string path, out bool foundDuplicate)
        {
            // Copies the file into a new GUID folder and computes its checksum. If the checksum is
            // already stored, it deletes the new folder and returns the existing item's uuid with
            // foundDuplicate true. Otherwise it analyses the item, writes the data file and adds
            // the item to both dictionaries. On failure it still returns the new uuid, but nothing
            // is registered, so GetById returns null for it.
            foundDuplicate = false;
            var uuid = CreateGuid();
            // A GUID collision is practically impossible, but if one happens the loop draws new
            // GUIDs until it finds one not yet in use.
            if (KeyStoreItems.ContainsKey(uuid))
            {
                string dupGuid = CreateGuid();
                while (KeyStoreItems.ContainsKey(dupGuid))
                {
                    dupGuid = CreateGuid();
                }

                uuid = dupGuid;
            }

            var success = true;
            KeyStoreItem item = null;
            DirectoryInfo folderPath = null;
            try
            {
                folderPath = KeyStoreRoot.CreateSubdirectory(uuid);
                var file = new FileInfo(path);
                var targetPath = System.IO.Path.Combine(folderPath.FullName, file.Name);
                file.CopyTo(targetPath, true);
                var targetFile = new FileInfo(targetPath);
                // Clearing read-only and similar flags lets the later recursive folder deletes
                // succeed on this copy.
                targetFile.Attributes = FileAttributes.Normal;
                item = new KeyStoreItem(file.Name, file.DirectoryName, folderPath.FullName)
                          {
                              Uuid = uuid
                          };
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to create KeyStoreItem storage structure: " + uuid, ex, true);
                success = false;
            }

            if (success)
            {
                try
                {
                    // The checksum computed here becomes the key in UniqueKeyStoreFiles.
                    item.ComputeMD5();

                    if (UniqueKeyStoreFiles.ContainsKey(item.Checksum))
                    {
                        MessageHandler.Instance.WriteToLog("Found duplicate KeyStoreItem - Checksum: " + item.Checksum);

                        var existingItem = UniqueKeyStoreFiles[item.Checksum];
                        uuid = existingItem.Uuid;

                        foundDuplicate = true;
                        if (null != folderPath)
                        {
                            // Only the folder just created is removed; the existing item and its
                            // files stay unchanged.
                            folderPath.Delete(true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create checksum for KeyStoreItem : " + uuid, ex, true);
                    item.Valid = false;
                    success = false;
                }
            }

            if (success && !foundDuplicate)
            {
                try
                {
                    // Analysis runs only for new content, never for a duplicate.
                    item.Analyse();
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to analyse KeyStoreItem: " + uuid, ex, true);
                    item.Valid = false;
                    success = false;
                }
            }

            if (success && !foundDuplicate)
            {
                // The data file is written before the dictionaries are updated, so
                // ReadKeystoreToCache later treats this folder as valid. A folder left behind by
                // an earlier failure has no data file and is deleted on the next reload.
                this.SaveToFile(item);

                KeyStoreItems.Add(uuid, item);
                UniqueKeyStoreFiles.Add(item.Checksum, item);
            }

            return uuid;
        }

        internal void SaveToFile(KeyStoreItem item)
        {
            // Writes KeyStoreData.xml into the item's LocalPath folder; other classes in the
            // assembly can call this to persist changes to an item.
            item.SaveToFile(Path.Combine(item.LocalPath, keyStoreDataFile));
        }

        private static string CreateGuid()
        {
            return System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Creates a zip file with all files of the current keystore.
        /// </summary>
        /// <param name="path">The full path of the zip file to be created.</param>
        /// <returns>Returns <see langword="true"/> if the export has been done successfully.</returns>
        public bool Export(string path)
        {
            // The zip is built in a temporary file and only then moved to the target path, so an
            // existing file at the path is removed only after the zip has been created. A null
            // file mask with recursion includes every file in every subfolder.
            var temppath = Path.GetTempFileName();
            bool bRet = true;
            try
            {
                var zipper = new FastZip();
                zipper.CreateEmptyDirectories = true;
                zipper.RestoreAttributesOnExtract = true;
                zipper.RestoreDateTimeOnExtract = true;
                bool recurse = true;
                string filemask = null;
                zipper.CreateZip(temppath, KeyStoreRoot.FullName, recurse, filemask);
                if (File.Exists(path))
                {
                    // File.Move throws when the destination exists, so the old file is deleted
                    // first.
                    File.Delete(path);
                }

                File.Move(temppath, path);
            }
            catch (Exception ex)
            {
                torneTec.SessionManagerGUI.UserMessages.MessageHandler.Instance.WriteExceptionToLog("Failed to export the keystore.", ex, true);
                torneTec.SessionManagerGUI.UserMessages.MessageHandler.Instance.WriteToLogAndDisplay(
                    string.Format(
                        "Exporting the keystore to '{0}' failed. Possible reasons are e.g. insufficient user rights, read only media, existing file that cannot be overwritten.",
                        path),
                    Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand,
                    true);
                bRet = false;
                // Removes the temporary file so a failed export leaves nothing in the temp folder.
                File.Delete(temppath);
            }

            return bRet;
        }

        /// <summary>
        /// Replace the current keystore by the content of the zip file. The current keystore is deleted first.
        /// </summary>
        /// <param name="path">The full path of the zip file.</param>
        /// <returns>Returns <see langword="true"/> if the import has been done successfully.</returns>
        public bool ImportReplaceKeyStore(string path)
        {
            // Clear empties both dictionaries and already deletes and recreates the folder; the
            // second deletion here supplies the success value. After extraction the dictionaries
            // stay empty until ReadKeystoreToCache runs, and exceptions from ExtractZip are not
            // caught here and reach the caller.
            this.Clear();
            var success = this.DeleteKeystoreFolder();

            if (success)
            {
                var expander = new FastZip();
                expander.CreateEmptyDirectories = true;
                expander.RestoreAttributesOnExtract = true;
                expander.RestoreDateTimeOnExtract = true;
                string filemask = null;
                expander.ExtractZip(path, KeyStoreRoot.FullName, filemask);
            }

            return success;
        }

        private bool DeleteKeystoreFolder()
        {
            var keyStoreRoot = this.KeyStoreRoot;
            bool result = true;
            try
            {
                // The folder is removed recursively and then recreated empty, so KeyStoreRoot
                // stays usable. If the folder does not exist, Delete throws, the failure is
                // logged, and the folder is not recreated.
                keyStoreRoot.Delete(true);
                keyStoreRoot.Create();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to import the keystore because the current keystore could not be deleted.", ex, true);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Works in two passes over KeyStoreRoot. The first deletes top-level subfolders that lack
        /// a data file; the second loads every remaining data file into both dictionaries. A file
        /// that fails to load makes the result false, but loading goes on with the next file.
        /// </summary>
        public bool ReadKeystoreToCache()
        {
            bool bRet = true;
            try
            {
                KeyStoreItems.Clear();
                UniqueKeyStoreFiles.Clear();
                var rootdir = this.KeyStoreRoot;

                var subDirs = rootdir.GetDirectories();
                foreach (var subDir in subDirs)
                {
                    // With an exact file name the match count is 0 or 1, so this removes exactly
                    // the subfolders with no data file directly inside them.
                    var files = subDir.GetFiles(keyStoreDataFile);
                    if (1 != files.Count())
                    {
                        subDir.Delete(true); // delete everything that has no valid keystore data file
                    }
                }

                //// search keystore files in all subdirs
                var dataFiles = rootdir.EnumerateFiles(keyStoreDataFile, SearchOption.AllDirectories);
                // This search is recursive, so data files in deeper folders are loaded too.
                foreach (var dataFile in dataFiles)
                {
                    KeyStoreItem item = null;
                    Exception ex = null;
                    if (KeyStoreItem.LoadFromFile(dataFile.FullName, out item, out ex))
                    {
                        // A repeated uuid or checksum makes Dictionary.Add throw. The outer catch
                        // then returns false and the remaining files are not loaded; on a repeated
                        // checksum, the item is already in KeyStoreItems but not in
                        // UniqueKeyStoreFiles.
                        KeyStoreItems.Add(item.Uuid, item);
                        // LocalPath is reset to the folder where the data file was found, so a
                        // stored path, for example from a zip imported by ImportReplaceKeyStore,
                        // points at the current location.
                        UpdateLocalPath(dataFile, item);
                        UniqueKeyStoreFiles.Add(item.Checksum, item);
                    }
                    else
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed to deserialize KeystoreItem.", ex, true);
                        bRet = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to deserialize Keystore.", ex, true);
                bRet = false;
            }

            return bRet;
        }

        private static void UpdateLocalPath(FileInfo file, KeyStoreItem item)
        {
            // Child items are given the same folder as their parent.
            string localPath = file.DirectoryName;
            item.LocalPath = localPath;
            foreach (var child in item.Children)
            {
                child.LocalPath = localPath;
            }
        }

        /// <summary>
        /// Removes every item from memory and disk. A failed folder deletion is only logged.
        /// </summary>
        internal void Clear()
        {
            KeyStoreItems.Clear();
            UniqueKeyStoreFiles.Clear();
            this.DeleteKeystoreFolder();
        }

        internal void Clear(KeyStoreItem keyStoreItem)
        {
            // The item must be present in both dictionaries; ContainsValue scans every entry. Any
            // other item, including null, is ignored.
            if (null != keyStoreItem && KeyStoreItems.ContainsValue(keyStoreItem) && UniqueKeyStoreFiles.ContainsValue(keyStoreItem))
            {
                KeyStoreItems.Remove(keyStoreItem.Uuid);
                UniqueKeyStoreFiles.Remove(keyStoreItem.Checksum);

                // The dictionaries are updated before the folder is deleted. If the deletion
                // fails, the folder stays on disk and the item comes back on the next
                // ReadKeystoreToCache.
                DeleteKeystoreItemFolder(keyStoreItem);
            }
        }

        private void DeleteKeystoreItemFolder(KeyStoreItem keyStoreItem)
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(keyStoreItem.LocalPath);
                folder.Delete(true);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to delete keystore item folder: " + keyStoreItem.LocalPath, ex, true);
            }
        }
    }
}
