/*
 * Starts another executable from the 64-bit common program files folder and hands it this
 * program's arguments as one rebuilt string. If the start fails, it shows an error box and returns
 * 1. The process is not waited on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace InstallationManager
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            if (args.Length > 0)
            {
                // Pass on all parameters; the value of a /f1 parameter is put in quotes.
                string parameter = args[0];
                // The loop starts at 1 because args[0] seeds the string, so a first argument that
                // starts with /F1 is not quoted.
                for (int i = 1; i < args.Length; ++i)
                {
                    if (args[i].ToUpper().StartsWith("/F1"))
                    {
                        string tmpString = args[i];
                        // Index 3 falls just after the three-character prefix, so /f1C:\a b
                        // becomes /f1"C:\a b" and stays one argument.
                        tmpString = tmpString.Insert(3, "\"");
                        tmpString += "\"";
                        parameter = parameter + " " + tmpString;
                    }
                    else
                    {
                        parameter = parameter + " " + args[i];
                    }
                }
                startInfo.Arguments = parameter;
            }

            try
            {
                startInfo.FileName = Path.Combine(Environment.GetEnvironmentVariable("CommonProgramW6432"), "torneTec", "InstallationManager", "bin", "InstallationManager.exe");

                Process.Start(startInfo);
            }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is System.ComponentModel.Win32Exception { NativeErrorCode: 2 or 3 })
            {
                // Win32 codes 2 and 3 mean file not found and path not found.
                MessageBox.Show("torneTec InstallationManager not found!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            catch (Exception)
            {
                MessageBox.Show("Error while executing torneTec InstallationManager!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // Returning 0 means only that the process started, not that it finished or succeeded.
            return 0;
        }
    }
}
