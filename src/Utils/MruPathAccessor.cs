/*
 * Helpers for remembering the last folder used in a file dialog. GetLastDirectory picks the
 * starting folder, falling back to the user's Personal folder. StoreLastDirectory returns the
 * value to keep after the dialog closes.
 */
using System;
using System.IO;

using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.Utils
{
    internal static class MruPathAccessor
    {
        internal static string GetLastDirectory(string directory)
        {
            // The Personal folder is kept whenever the given path is blank, does not exist or
            // cannot be checked; a failed check is logged.
            string lastPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(directory);
                    if (dirInfo.Exists)
                    {
                        lastPath = directory;
                    }
                }
                catch (Exception ex)
                {
                   MessageHandler.Instance.WriteExceptionToLog("Failed when verifying: " + directory, ex, true);
                }
            }

            return lastPath;
        }

        /// <summary>
        /// Only a true dialog result replaces the stored value with the folder part of the chosen
        /// file. A false or null result, or a path that GetDirectoryName rejects, keeps lastValue.
        /// </summary>
        internal static string StoreLastDirectory(bool? clickOK, string lastValue, string filePath)
        {
            string lastDirectory = lastValue;
            if (clickOK == true)
            {
                // User's OK, we can remember this path
                try
                {
                    lastDirectory = Path.GetDirectoryName(filePath);
                }
                catch
                {
                    lastDirectory = lastValue;
                }
            }

            return lastDirectory;
        }
    }
}
