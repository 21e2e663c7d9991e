using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace torneTec.SessionManagerGUI.UserMessages
{
    /// <summary>
    /// Writes the program's log and shows messages to the user. The log is a text file in the
    /// program's data folder; the logging members name no WPF type.
    /// </summary>
    public class MessageHandler
    {
        private const string LogFileName = "InstallationManager.log";

        private static readonly MessageHandler instance = new MessageHandler();

        private readonly object syncRoot = new object();
        private string logFile;
        private bool findingLogFile;

        private MessageHandler()
        {
        }

        public static MessageHandler Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The log file; null until the data folder has been found.
        /// </summary>
        internal string LogFile
        {
            get
            {
                lock (this.syncRoot)
                {
                    // The data folder logs its own failure; that message is dropped instead of
                    // looking for the folder again.
                    if (this.logFile == null && !this.findingLogFile)
                    {
                        this.findingLogFile = true;
                        DirectoryInfo dataFolder;
                        if (ApplicationState.Instance.TryGetAppDataPath(out dataFolder))
                        {
                            this.logFile = Path.Combine(dataFolder.FullName, LogFileName);
                        }
                        this.findingLogFile = false;
                    }
                    return this.logFile;
                }
            }
        }

        public void WriteToLog(string message, bool isError = false)
        {
            lock (this.syncRoot)
            {
                string file = this.LogFile;
                if (file != null)
                {
                    try
                    {
                        File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, isError ? "Error:" : "Note: ", message, Environment.NewLine));
                    }
                    catch (IOException)
                    {
                        // A log that cannot be written must not stop the action that logs.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        public void WriteExceptionToLog(string message, Exception ex, bool isError = true)
        {
            this.WriteToLog(message + Environment.NewLine + ex, isError);
        }

        /// <summary>
        /// Returns true when the worker threw, and then logs the exception under the failure text.
        /// </summary>
        public bool WorkerFailed(RunWorkerCompletedEventArgs e, string failure)
        {
            if (e.Error != null)
            {
                this.WriteExceptionToLog(failure, e.Error);
            }
            return e.Error != null;
        }

        /// <summary>
        /// Logs the message and shows it in a message box; returns the user's answer.
        /// </summary>
        public MessageBoxResult WriteToLogAndDisplay(string message, string caption, MessageBoxButton button, MessageBoxImage image, bool isError = false)
        {
            this.WriteToLog(message, isError);
            return MessageBox.Show(message, caption, button, image);
        }

        /// <summary>
        /// Opens the log in the program registered for it.
        /// </summary>
        public void ShowTrace()
        {
            Process.Start(new ProcessStartInfo(this.LogFile) { UseShellExecute = true });
        }
    }
}
