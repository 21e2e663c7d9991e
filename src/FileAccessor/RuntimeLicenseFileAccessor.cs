/*
 * Reads a runtime license file line by line into RuntimeLicenseItem objects. Callers can then
 * inspect, deduplicate, remove, update or add items, and the items are written back in a
 * normalized order. TryLoad records the target Path and passes every non-empty line through
 * ParseLicenseLine and TokenizeLine, which append each well-formed item to the shared items list.
 * SaveAs sorts that same list in place with NormalizeLicFileComparer and rewrites the whole file,
 * prefixing inactive items with "# ". UpdateContent and AddContent change the list and call Save
 * at once, so Path must already be set by TryLoad or by assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.FileAccessor
{
    /// <summary>
    /// This class is used to access the licence information saved in the license.dsp file.
    /// </summary>
    internal class RuntimeLicenseFileAccessor
    {
        /// <summary>
        /// Single in-memory list: loading appends to it, every query reads it, and SaveAs sorts and
        /// writes it. It is never cleared, so loading twice into one instance appends the second
        /// file's items after the first.
        /// </summary>
        private List<RuntimeLicenseItem> items = new List<RuntimeLicenseItem>();

        #region STANDARD_ACCESSOR

        /// <summary>
        /// Target of Save. TryLoad sets it before parsing, so it is kept even when the load fails.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Load the license file.
        /// </summary>
        public bool TryLoad(string file)
        {
            Path = file;
            try
            {
                return AssembleInformationByParsingLicenseDspFile(file);
            }
            catch (Exception)
            {
                // Any exception while opening or reading is reported only as false; lines parsed
                // before the exception stay in items.
                return false;
            }
        }

        /// <summary>
        /// Write the file back to disk.
        /// </summary>
        public bool Save()
        {
            // Writes to the path last given to TryLoad or assigned to Path. With a blank path,
            // SaveAs returns false without touching disk.
            return SaveAs(Path);
        }

        /// <summary>
        /// Write the file to different location
        /// </summary>
        public bool SaveAs(string file)
        {
            bool success = true;
            if (string.IsNullOrWhiteSpace(file))
            {
                return false;
            }

            // If the file exists, then open it and delete all entries.
            // If the file doesn't exist then create it.
            try
            {
                // File.CreateText truncates an existing file or creates a new one, so the whole
                // file is replaced by the current items. Lines that failed to parse at load time
                // are not in items and so are not written back.
                using (StreamWriter sw = File.CreateText(file))
                {
                    // Sorting reorders the shared items list itself, so RuntimeLicenseItems
                    // returns the saved order afterwards.
                    items.Sort(NormalizeLicFileComparer);

                    foreach (RuntimeLicenseItem item in items)
                    {
                        // LicenseFileLine is stored without its comment marker, so inactive items
                        // get it back here; for example a loaded line "#Foo:FULL,..." is written
                        // as "# Foo:FULL,...".
                        if (!item.IsActive)
                        {
                            sw.Write("# ");
                        }
                        sw.WriteLine(item.LicenseFileLine);
                    }
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                success = false;
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed to write runtime license file: {0}", file), e, true);
            }

            return success;
        }

        /// <summary>
        /// Orders active items before inactive ones. Among active items, those with IsFreeLicense
        /// come first, then IsNodeLicense, then IsNetworkLicense, then the rest, and each group is
        /// ordered by line text. Inactive items are ordered by line text alone. The free test runs
        /// before the node test, so an item flagged as both is grouped as free. For example, an
        /// active network item sorts after any active node item but before an active item with none
        /// of the three flags.
        /// </summary>
        private static int NormalizeLicFileComparer(RuntimeLicenseItem x, RuntimeLicenseItem y)
        {
            int result = 0;
            if (x.IsActive && y.IsActive)
            {
                if (x.IsFreeLicense && y.IsFreeLicense)
                {
                    result = CompareByLine(x, y);
                }
                else if (x.IsFreeLicense && !y.IsFreeLicense)
                {
                    result = -1;
                }
                else if (!x.IsFreeLicense && y.IsFreeLicense)
                {
                    result = 1;
                }
                else if (x.IsNodeLicense && y.IsNodeLicense)
                {
                    result = CompareByLine(x, y);
                }
                else if (x.IsNodeLicense && !y.IsNodeLicense)
                {
                    result = -1;
                }
                else if (!x.IsNodeLicense && y.IsNodeLicense)
                {
                    result = 1;
                }
                else if (x.IsNetworkLicense && y.IsNetworkLicense)
                {
                    result = CompareByLine(x, y);
                }
                else if (x.IsNetworkLicense && !y.IsNetworkLicense)
                {
                    result = -1;
                }
                else if (!x.IsNetworkLicense && y.IsNetworkLicense)
                {
                    result = 1;
                }
                else
                {
                    result = CompareByLine(x, y);
                }
            }
            else if (x.IsActive && !y.IsActive)
            {
                result = -1;
            }
            else if (!x.IsActive && y.IsActive)
            {
                result = 1;
            }
            else
            {
                result = CompareByLine(x, y);
            }

            return result;
        }

        private static int CompareByLine(RuntimeLicenseItem x, RuntimeLicenseItem y)
        {
            // The two-argument string.Compare is culture-sensitive and case-sensitive, so ties are
            // ordered by the current culture.
            return string.Compare(x.LicenseFileLine, y.LicenseFileLine);
        }

        /// <summary>
        /// Changes memory only; the file changes at the next Save. Returns false when the item is
        /// not in the list.
        /// </summary>
        public bool RemoveItem(RuntimeLicenseItem item)
        {
            bool success = false;
            if (items.Contains(item))
            {
                success = true;
                items.Remove(item);
            }

            return success;
        }

        /// <summary>
        /// Returns a fresh list on each call, so adding to it or removing from it leaves items
        /// unchanged. The RuntimeLicenseItem objects themselves are shared, so edits to them show
        /// up in a later Save.
        /// </summary>
        public IList<RuntimeLicenseItem> RuntimeLicenseItems
        {
            get
            {
                return new List<RuntimeLicenseItem>(items);
            }
        }

        /// <summary>
        /// Remove duplicate entries this happens if several -install-sets are installed on the same computer.
        /// </summary>
        public void RemoveDuplicates()
        {
            // Items are keyed by their line with whitespace removed, so lines that differ only in
            // spacing count as duplicates. The first occurrence in list order is kept and later
            // ones are collected for removal.
            Dictionary<string, RuntimeLicenseItem> uniqueItems = new Dictionary<string, RuntimeLicenseItem>();
            List<RuntimeLicenseItem> removeItems = new List<RuntimeLicenseItem>();
            foreach (RuntimeLicenseItem rli in items)
            {
                if (!uniqueItems.ContainsKey(rli.LicenseFileLineNoWhiteSpace))
                {
                    uniqueItems.Add(rli.LicenseFileLineNoWhiteSpace, rli);
                }
                else
                {
                    removeItems.Add(rli);
                }
            }

            // Removal waits for this second loop because a List cannot be modified while it is
            // being enumerated.
            foreach (RuntimeLicenseItem item in removeItems)
            {
                items.Remove(item);
            }
        }

        /// <summary>
        /// The dictionary serves only as a seen-set. Each distinct DongleNumber is listed once, in
        /// first-seen order; for example dongles "12", "34", "12" give ["12", "34"].
        /// </summary>
        public List<string> GetDongles()
        {
            Dictionary<string, RuntimeLicenseItem> dongles = new Dictionary<string, RuntimeLicenseItem>();
            List<string> dongleList = new List<string>();
            foreach (RuntimeLicenseItem item in items)
            {
                if (!dongles.ContainsKey(item.DongleNumber))
                {
                    dongles.Add(item.DongleNumber, item);
                    dongleList.Add(item.DongleNumber);
                }
            }

            return dongleList;
        }
        #endregion

        #region DELEGATORS

        /// <summary>
        /// Returns false when the file does not exist, and also when any non-empty line fails to
        /// parse. Parsing continues past a bad line, so every well-formed line is added to items
        /// either way.
        /// </summary>
        private bool AssembleInformationByParsingLicenseDspFile(string licenseFile)
        {
            bool success = true;
            FileInfo fi = new FileInfo(licenseFile);
            if (fi.Exists)
            {
                using (StreamReader st = File.OpenText(licenseFile))
                {
                    while (!st.EndOfStream)
                    {
                        string line = st.ReadLine();
                        // Trimming here lets SkipLine treat whitespace-only lines as empty ones.
                        line = line.Trim();
                        if (!SkipLine(line))
                        {
                            success &= null != ParseLicenseLine(licenseFile, line);
                        }
                    }
                }
            }
            else
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Builds one item from a line and appends it to items only if TokenizeLine accepts it.
        /// Returns the added item, or null on rejection or exception. A null licenseFile, as
        /// AddContent passes, is replaced by a placeholder text in the log message.
        /// </summary>
        private RuntimeLicenseItem ParseLicenseLine(string licenseFile, string line)
        {
            RuntimeLicenseItem license = new RuntimeLicenseItem();
            try
            {
                if (TokenizeLine(line, license))
                {
                    items.Add(license);
                }
                else
                {
                    license = null;
                }
            }
            catch (Exception ex)
            {
                string fileName = licenseFile;
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = "Adding content from different license file.";
                }
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Reading license information failed: '{0}' '{1}'", line, fileName), ex, true);
                license = null;
            }

            return license;
        }

        /// <summary>
        /// Expected layout after an optional leading "#": exactly six comma-separated fields. Field
        /// 0 is "Name:KIND", field 1 the expiration date, field 3 info, field 4 the license
        /// identification and field 5 the version. Valid starts true and is set false at each
        /// rejection, which also returns false. A comma inside any field changes the count and
        /// rejects the line.
        /// </summary>
        private static bool TokenizeLine(string line, RuntimeLicenseItem license)
        {
            license.Valid = true;
            line = line.Trim();
            // A line is inactive when it starts with "#". The marker and the whitespace after it
            // are stripped before the text is stored, so SaveAs can re-add the marker uniformly.
            license.IsActive = !line.StartsWith("#");
            if (!license.IsActive)
            {
                line = line.Substring(1);
                line = line.Trim();
            }

            license.LicenseFileLine = line;
            string[] tokens = line.Split(',');
            if (tokens.GetLength(0) != 6)
            {
                license.Valid = false;
                MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid number of token."), true);
                return false;
            }

            string[] subTokens = tokens[0].Split(':');
            if (subTokens.GetLength(0) != 2)
            {
                license.Valid = false;
                MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid number of subtoken."), true);
                return false;
            }

            license.Name = subTokens[0].Trim();
            // Only the exact upper-case words FULL and DEMO are recognised. Any other kind text
            // becomes Undefined but does not reject the line.
            switch (subTokens[1].Trim())
            {
                case "FULL":
                    license.Kind = RuntimeLicenseItem.LicenseKind.Full;
                    break;
                case "DEMO":
                    license.Kind = RuntimeLicenseItem.LicenseKind.Evaluation;
                    break;
                default:
                    license.Kind = RuntimeLicenseItem.LicenseKind.Undefined;
                    break;
            }

            // 1:,2:,3:,4:
            license.ExpirationDate = tokens[1].Trim();
            string test = tokens[2].Trim();
            license.Info = tokens[3].Trim();
            tokens[4] = tokens[4].Trim();
            // At least three characters are needed because the type letter is read at index 1; for
            // example "#N1" passes.
            if (tokens[4].Length < 3)
            {
                license.Valid = false;
                MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid licenseidentification format."), true);
                return false;
            }
            // The second character selects the type. The dongle number is field 4 with every
            // leading and trailing "#" and that type letter removed, so "#N1234" yields FlexNet
            // and "1234", and "#F12F" yields Free and "12". Any other letter rejects the line and
            // sets DongleNumber to "-1".
            switch (tokens[4][1])
            {
                case 'N':
                    license.Type = RuntimeLicenseItem.LicenseType.FlexNet;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'N' });
                    break;
                case 'F':
                    license.Type = RuntimeLicenseItem.LicenseType.Free;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'F' });
                    break;
                case 'W':
                    license.Type = RuntimeLicenseItem.LicenseType.Wibu;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'W' });
                    break;
                default:
                    license.Type = RuntimeLicenseItem.LicenseType.Undefined;
                    license.DongleNumber = "-1";
                    license.Valid = false;
                    MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid licenseidentification format."), true);
                    return false;
            }

            // 5:
            license.Version = tokens[5].Trim();

            return true;
        }

        /// <summary>
        /// Only empty strings are skipped, and the caller has already trimmed. Lines starting with
        /// "#" are kept because they hold inactive licenses.
        /// </summary>
        private static bool SkipLine(string line)
        {
            bool result = false;
            result |= string.IsNullOrEmpty(line);
            return result;
        }

        #endregion


        #region IAccessor Members

        /// <summary>
        /// Scans the copy from RuntimeLicenseItems and returns true at the first item flagged
        /// IsNetworkLicense, inactive ones included.
        /// </summary>
        internal bool ContainsNetworkLicenses()
        {
            foreach (RuntimeLicenseItem item in RuntimeLicenseItems)
            {
                if (item.IsNetworkLicense)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The change itself is delegated to existingItem, then the file at Path is rewritten.
        /// Whether Save succeeded is not reflected in the returned value.
        /// </summary>
        internal RuntimeLicenseItem UpdateContent(RuntimeLicenseItem existingItem, RuntimeLicenseItem newItem)
        {
            RuntimeLicenseItem result = existingItem.UpdateContent(newItem);
            Save();

            return result;
        }

        /// <summary>
        /// Only newItem's line text is used. It is reparsed into a new item and appended, so the
        /// method returns null and adds nothing when the line is malformed. Save runs in both
        /// cases.
        /// </summary>
        internal RuntimeLicenseItem AddContent(RuntimeLicenseItem newItem)
        {
            RuntimeLicenseItem result = ParseLicenseLine(null, newItem.LicenseFileLine);
            Save();

            return result;
        }

        #endregion
    }
}
