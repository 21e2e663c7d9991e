/*
 * Reads and writes the text license file used for a floating network license. Read scans every
 * line for a SERVER entry and returns its host, host id and optional port; Write builds a new file
 * with a comment header, one SERVER line, a USE_SERVER line and a VENDOR line, after moving any
 * existing file aside to license.dat.bak in the same folder. Both methods are static and keep no
 * state. Both catch every exception, log it through MessageHandler and report it as a false
 * return.
 */
namespace torneTec.SessionManagerGUI.FileAccessor
{
    using System;
    using System.IO;
    using System.Text;

    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerGUI.Utils;

    public class NetLicenseFileAccessor
    {
        /// <summary>
        /// Fields are split on single spaces, so "SERVER myhost ANY 27000" gives host myhost,
        /// hostID ANY and port 27000, while "SERVER myhost ANY" leaves the port empty. Each SERVER
        /// line overwrites the outputs, so the last one wins. A file with no SERVER line returns
        /// true with all three outputs empty.
        /// </summary>
        public static bool Read(string licenseFilePath, out string host, out string hostID, out string port)
        {
            bool success = true;
            host = string.Empty;
            hostID = string.Empty;
            port = string.Empty;

            try
            {
                using (StreamReader sr = new StreamReader(licenseFilePath))
                {
                    while (!sr.EndOfStream)
                    {
                        // Trimming first lets an indented SERVER line match, and removes the
                        // trailing space that Write leaves when the port is empty, so such a line
                        // reads back as three words.
                        string line = sr.ReadLine().Trim();
                        if (line.StartsWith("SERVER"))
                        {
                            // Two spaces in a row produce an empty word and change the count, so
                            // such a line falls into the failure branch.
                            string[] words = line.Split(' ');
                            if (words.Length == 3)
                            {
                                host = words[1];
                                hostID = words[2];
                                port = string.Empty;
                            }
                            else if (words.Length == 4)
                            {
                                host = words[1].Trim();
                                hostID = words[2].Trim();
                                port = words[3].Trim();
                            }
                            else
                            {
                                // A malformed SERVER line only marks the result false; scanning
                                // goes on, and later valid lines still fill the outputs.
                                success = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed reading network license file: {0}", licenseFilePath), ex, true);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// The backup name is fixed as license.dat.bak whatever the target file is called. A null
        /// server name or port is written as an empty string, so an empty port gives "SERVER host
        /// ANY " with a trailing space.
        /// </summary>
        public static bool Write(string licDatFile, string licServerName, string licServerPort)
        {
            bool bRet = true;
            try
            {
                // create license.dat file
                FileInfo licDatInfo = new FileInfo(licDatFile);

                string today = DateTime.Now.ToShortDateString();
                if (null == today)
                {
                    today = string.Empty;
                }

                if (null == licServerName)
                {
                    licServerName = string.Empty;
                }

                if (null == licServerPort)
                {
                    licServerPort = string.Empty;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("# torneTec Floating Network License");
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("# Created: {0}", today));
                sb.Append(Environment.NewLine);
                sb.Append("#");
                sb.Append(Environment.NewLine);

                sb.Append("# Usage: SERVER host hostid [port]");
                sb.Append(Environment.NewLine);
                sb.Append("# host: hostname or ip address - ip address must be in format ###.###.###.###");
                sb.Append(Environment.NewLine);
                sb.Append("# hostid: Always ANY !");
                sb.Append(Environment.NewLine);
                sb.Append("# port: TCP port on server - specify only if you really know this number otherwise leave this blank!");
                sb.Append(Environment.NewLine);
                sb.Append("#");

                sb.Append(Environment.NewLine);

                // The host id is always written as ANY, matching the header's usage note.
                sb.Append(string.Format("SERVER {0} ANY {1}", licServerName, licServerPort));

                sb.Append(Environment.NewLine);
                sb.Append("USE_SERVER");

                sb.Append(Environment.NewLine);
                sb.Append("VENDOR TORNETEC");
                sb.Append(Environment.NewLine);

                string path, bakFile;
                if (licDatInfo.Exists)
                {
                    // Resetting the attributes clears flags such as read-only, which the moved
                    // backup would otherwise keep.
                    licDatInfo.Attributes = FileAttributes.Normal;
                    path = licDatInfo.DirectoryName;
                    bakFile = Path.Combine(path, "license.dat.bak");
                    // FileInfo.MoveTo throws if the destination exists, so any older backup is
                    // removed first; only one backup generation is kept.
                    if (File.Exists(bakFile))
                    {
                        File.Delete(bakFile);
                    }

                    licDatInfo.MoveTo(bakFile);
                }

                // This inner try separates write failures from backup failures. If writing fails
                // here, the previous content survives only as license.dat.bak.
                try
                {
                    using (StreamWriter writer = new StreamWriter(licDatFile))
                    {
                        writer.Write(sb.ToString());
                        writer.Close();
                    }

                    // An exception from this call is logged as a write failure too and makes the
                    // result false, even though the file has already been written.
                    SystemService.AddModifyRightForEveryone(new FileInfo(licDatFile));
                }
                catch (Exception wEx)
                {
                    MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed writing file: {0}", licDatFile), wEx, true);
                    bRet = false;
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed writing license.dat file.", ex, true);
                bRet = false;
            }

            return bRet;
        }
    }
}
