/*
 * Represents one license configuration backup identified by its time stamp. The backup may sit in
 * several directories, plus an annotation folder holding a small XML file.
 * AddBackupLocationIfRequired gathers the directories, and Delete removes them all recursively,
 * then the annotation folder, logging each failure and carrying on. WriteAnnotation and
 * ReadAnnotation store and load the user and tool annotations as attributes of a
 * LicenseConfigurationBackup element. The static helpers convert between DateTime and the time
 * stamp text used as UniqueName, and CompareTo orders items by time stamp.
 */
using System;
using System.Collections.Generic;
using torneTec.SessionManagerGUI.UserMessages;
using System.Xml.Linq;
using System.IO;
using System.Globalization;
using System.Windows;

namespace torneTec.SessionManagerGUI.Utils
{
    public class LicenseBackupItem : IComparable
    {
        /// <summary>
        /// Keyed by the lower-cased full path, so one directory spelled in different cases is kept
        /// once.
        /// </summary>
        private Dictionary<string, DirectoryInfo> backups = new Dictionary<string, DirectoryInfo>();

        public LicenseBackupItem(DateTime timeStamp)
        {
            TimeStamp = timeStamp;
            Locations = new List<string>();
        }

        internal void AddBackupLocationIfRequired(DirectoryInfo backup)
        {
            // The first DirectoryInfo added for a path wins; later duplicates are ignored.
            if (!backups.ContainsKey(backup.FullName.ToLower()))
            {
                backups[backup.FullName.ToLower()] = backup;
            }
        }

        #region Properties

        public string UniqueName
        {
            get
            {
                return DateTimeToTimeStamp(TimeStamp);
            }
        }

        public DateTime TimeStamp { get; private set; }
        public string ToolTip
        {
            get
            {
                if (this.CanUserDelete)
                {
                    return "To remove a license configuration backup select it first.";
                }
                return "The license configuration backup cannot be removed.";
            }
        }

        public string Annotation
        {
            get;
            set;
        }

        public bool IsSelected { get; set; }
        public bool CanUserDelete
        {
            get;
            internal set;
        }

        public string ToolAnnotation { get; internal set; }

        internal List<String> Locations { get; private set; }

        #endregion

        #region Static methods
        internal static DateTime? TimeStampToDateTime(String timeStamp)
        {
            DateTime? readDate = null;
            try
            {
                // Uses a 12-hour clock with an AM/PM designator, so a time of 14:15:00 reads as
                // 02-15-00-PM; text not in exactly this form is logged and yields null.
                readDate = DateTime.ParseExact(timeStamp, "yyyy-MM-dd hh-mm-ss-tt", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to translate timestamp: '{0}'", timeStamp), ex, true);
            }
            return readDate;
        }

        internal static String DateTimeToTimeStamp(DateTime timeStamp)
        {
            // Uses the same pattern TimeStampToDateTime parses, so a stamp written here reads
            // back, though fractions of a second are dropped.
            return String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd hh-mm-ss-tt}",timeStamp);
        }
        #endregion


        #region IComparable Members

        public int CompareTo(object obj)
        {
            LicenseBackupItem licBackup = obj as LicenseBackupItem;
            if (licBackup != null)
            {
                return DateTime.Compare(this.TimeStamp, licBackup.TimeStamp);
            }
            // Null or any other type compares as equal.
            return 0;
        }
        #endregion

        public DirectoryInfo AnnotationFolder { get; set; }

        internal void Delete()
        {
            foreach (DirectoryInfo di in this.backups.Values)
            {
                try
                {
                    di.Delete(true);
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to delete license configuration backup: " + di.FullName, ex, true);
                }
            }

            try
            {
                // A null AnnotationFolder throws here and is reported with UniqueName by the else
                // branch below.
                this.AnnotationFolder.Delete(true);
            }
            catch (Exception ex)
            {
                if (this.AnnotationFolder != null)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to delete annotation folder: " + this.AnnotationFolder.FullName, ex, true);
                }
                else
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to delete annotation folder: " + this.UniqueName, ex, true);
                }
            }
        }

        internal void WriteAnnotation(DirectoryInfo annotationFolder)
        {
            // A null argument keeps the folder set earlier, for example by ReadAnnotation.
            if (annotationFolder != null)
            {
                this.AnnotationFolder = annotationFolder;
            }
            
            XElement licenseBackup = new XElement("LicenseConfigurationBackup");
            // Null annotations are saved as empty attributes, so ReadAnnotation finds both
            // attributes in files written here.
            licenseBackup.SetAttributeValue("UserAnnotation", this.Annotation ?? String.Empty);
            licenseBackup.SetAttributeValue("ToolAnnotation", this.ToolAnnotation ?? String.Empty);
            if (this.AnnotationFolder != null)
            {
                licenseBackup.Save(this.AnnotationFolder.FullName + @"\LicenseConfigurationBackup.xml");
            }
            else
            {
                MessageHandler.Instance.WriteToLog("Internal error: Could not write annotation (null).", true);
            }
        }

        internal void ReadAnnotation(DirectoryInfo annotationFolder)
        {
            this.AnnotationFolder = annotationFolder;
            // Load failures and missing attributes are not caught here and reach the caller; by
            // then AnnotationFolder has already been replaced.
            XDocument licenseBackup = XDocument.Load(this.AnnotationFolder.FullName + @"\LicenseConfigurationBackup.xml");
            this.Annotation = licenseBackup.Root.Attribute("UserAnnotation").Value;
            this.ToolAnnotation = licenseBackup.Root.Attribute("ToolAnnotation").Value;
        }
    }
}
