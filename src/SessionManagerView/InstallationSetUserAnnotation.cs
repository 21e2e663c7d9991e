using System;
using System.IO;
using System.Collections.Generic;

using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Handles the user properties of a dsp dialog.
    /// </summary>
    [Serializable]
    public class InstallationSetUserAnnotation
    {
        /// <summary>
        /// Name of the file that holds the annotations.
        /// </summary>
        private static string annotationFileName;
        /// <summary>
        /// Stores the annotations.
        /// </summary>
        private static Dictionary<Guid, InstallationSetUserAnnotation> annotations;

        private Guid uniqueIdentifier;
        private bool hide;

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="uniqueIdentifier">Unique identifier of the installation set.</param>
        /// <param name="hide">Determines if the corresponding instalaltion set should be hidden.</param>
        public InstallationSetUserAnnotation(Guid uniqueIdentifier, bool hide)
        {
            this.uniqueIdentifier = uniqueIdentifier;
            this.hide = hide;
        }

        /// <summary>
        /// Sets the annotations for the installation sets. If file with annotations does not exist, default annotations are stored.
        /// </summary>
        /// <param name="installationSets">Installation sets.</param>
        public static void LoadUserAnnotations(IEnumerable<InstallationSetInfo> installationSets)
        {
            // The file path is rebuilt on every load, so the save methods below reuse whatever
            // user directory was current at the last load.
            annotationFileName = Path.Combine(ApplicationState.Instance.UserDirectory, "Settings.prj");

            // Load annotations from file, may be nothing if file does not exist or is corrupted. 
            Dictionary<Guid, InstallationSetUserAnnotation> loadedAnnotations = LoadUserAnnotations();

            // Save default values if no annotations are specified.
            if (loadedAnnotations == null)
            {
                // With no readable file, every shown set is written with hide = false, which also
                // fills the cache through UpdateAndSaveUserAnnotations.
                UpdateAndSaveUserAnnotations(installationSets, false);
            }
            else
            {
                // Sets missing from the file are shown (Hide = false) but are not added to the
                // loaded dictionary, so they reach the file only on the next save.
                foreach (InstallationSetInfo info in installationSets)
                {
                    // Get information that was loaded from file.
                    InstallationSetUserAnnotation annotation;
                    // Entries are keyed by BuildGuid, so two sets sharing a build GUID share one
                    // hide flag.
                    if (loadedAnnotations.TryGetValue(info.InstallationSet.BuildGuid, out annotation))
                    {
                        info.Hide = annotation.hide;
                    }
                    else
                    {
                        info.Hide = false;
                    }
                }
                // The cache holds exactly what was read from file; entries for sets that are no
                // longer installed stay in it and in the file.
                annotations = loadedAnnotations;
            }
        }

        /// <summary>
        /// Save the annotations for the installation sets. 
        /// </summary>
        /// <param name="installationSets">Installation sets.</param>
        public static void SaveUserAnnotations(IEnumerable<InstallationSetInfo> installationSets)
        {
            // Saving overwrites stored entries with the current Hide values, while loading keeps
            // stored entries untouched.
            UpdateAndSaveUserAnnotations(installationSets, true);
        }

        /// <summary>
        /// Sets the annotations for the installation sets. If file with annotations does not exist, default annotations are stored.
        /// </summary>
        /// <param name="installationSets">Installation sets.</param>
        private static void UpdateAndSaveUserAnnotations(IEnumerable<InstallationSetInfo> installationSets, bool overrideExistingInformation)
        {
            // Any failure while reading or writing is only logged, so a broken file never stops
            // the view; the cache then keeps its previous contents.
            try
            {
                // Load annotations from file, may be nothing if file does not exist or is corrupted. 
                Dictionary<Guid, InstallationSetUserAnnotation> loadedAnnotations = LoadUserAnnotations();

                // If no annotations were found initialize to avoid multiple null checks in the loop below.
                if (loadedAnnotations == null)
                {
                    // An empty dictionary lets the loop treat a missing file and an empty file the
                    // same way.
                    loadedAnnotations = new Dictionary<Guid, InstallationSetUserAnnotation>();
                }

                // Update or set the annotations depending on whether the annotations were set before.
                foreach (InstallationSetInfo info in installationSets)
                {
                    // Annotations that have been loaded from file.
                    InstallationSetUserAnnotation annotation;
                    if (loadedAnnotations.TryGetValue(info.InstallationSet.BuildGuid, out annotation))
                    {
                        // When false (first load), an existing entry keeps its stored flag; when
                        // true (save), the current UI value replaces it.
                        if (overrideExistingInformation)
                        {
                            // Update nonetheless, since the information required to create a proper object is not available currently.
                            loadedAnnotations[info.InstallationSet.BuildGuid] = new InstallationSetUserAnnotation(info.InstallationSet.BuildGuid, info.Hide);
                        }
                    }
                    else
                    {
                        // Add with default values.
                        loadedAnnotations.Add(info.InstallationSet.BuildGuid, new InstallationSetUserAnnotation(info.InstallationSet.BuildGuid, false));
                    }
                }

                // Save annotation to file.
                SaveUserAnnotationsInternal(loadedAnnotations);

                // Store in cache.
                annotations = loadedAnnotations;
            }
            catch (Exception e)
            {
                // The message mentions loading although this path also runs on save.
                MessageHandler.Instance.WriteExceptionToLog("Loading of user annotations failed.", e, true);
            }
        }

        /// <summary>
        /// Can the annotation file be written? The file is opened for writing and left as it was.
        /// </summary>
        internal static bool VerifyPreconditionsForUserAnnotations()
        {
            try
            {
                string fileName = Path.Combine(ApplicationState.Instance.UserDirectory, "Settings.prj");
                bool existed = File.Exists(fileName);
                using (new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write))
                {
                }
                if (!existed)
                {
                    File.Delete(fileName);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageHandler.Instance.WriteExceptionToLog("User annotations cannot be written.", e, true);
                return false;
            }
        }

        /// <summary>
        /// Loads the installation set infos.
        /// </summary>
        /// <returns>The InstallationSetInfos.</returns>
        private static Dictionary<Guid, InstallationSetUserAnnotation> LoadUserAnnotations()
        {
            // Stays null when the file does not exist, which tells callers to write the defaults.
            Dictionary<Guid, InstallationSetUserAnnotation> loadedAnnotations = null;
            using (XmlSerializableGenericObject<Dictionary<Guid, InstallationSetUserAnnotation>> xmlWrapper = new XmlSerializableGenericObject<Dictionary<Guid, InstallationSetUserAnnotation>>())
            {
                if (File.Exists(annotationFileName))
                {
                    // A corrupted file gives null; a file that cannot be opened throws out of
                    // here, and LoadUserAnnotations(IEnumerable) has no handler of its own.
                    loadedAnnotations = xmlWrapper.ReadFromFile(annotationFileName);
                }
            }

            return loadedAnnotations;
        }

        /// <summary>
        /// Stores the annotation file.
        /// </summary>
        private static void SaveUserAnnotationsInternal(Dictionary<Guid, InstallationSetUserAnnotation> annotations)
        {
            using (XmlSerializableGenericObject<Dictionary<Guid, InstallationSetUserAnnotation>> xmlWrapper = new XmlSerializableGenericObject<Dictionary<Guid, InstallationSetUserAnnotation>>())
            {
                // Writes the whole dictionary each time, replacing the file's previous contents.
                xmlWrapper.WriteToFile(annotationFileName, annotations);
            }
        }
    }
}
