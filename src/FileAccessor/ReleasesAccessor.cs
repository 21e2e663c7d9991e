/*
 * Loads release descriptions from an XML string held in the application resources and looks up a
 * release name by CD build number and CD version. A caller gets the single instance through
 * Instance, calls Initialize to parse the resource and fill the map, and then queries
 * GetReleaseByCDBuildNumberAndVersion. Before Initialize succeeds, the map is empty and every
 * lookup returns an empty string. Entries are grouped by build number, so several versions can
 * share one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.FileAccessor
{
    public class ReleasesAccessor
    {
        private static ReleasesAccessor theInstance = null;
        private XDocument doc;
        /// <summary>
        /// Keyed by CDBuildNumber, each list holds every release with that build number in document
        /// order. The map is never cleared, so calling Initialize again appends the same items a
        /// second time.
        /// </summary>
        private Dictionary<string, List<ReleaseItem>> map = new Dictionary<string, List<ReleaseItem>>();

        private ReleasesAccessor()
        {
        }

        public static ReleasesAccessor Instance
        {
            get
            {
                if (theInstance == null)
                {
                    theInstance = new ReleasesAccessor();
                }
                return theInstance;
            }
        }

        /// <summary>
        /// Parse the embedded releases XML resource and fill the release map.
        /// </summary>
        /// <returns>True if the resource was successfully parsed.</returns>
        internal bool Initialize()
        {
            // parse releases file
            try
            {
                this.doc = XDocument.Parse(Resources.torneTecReleases);
            }
            catch (Exception e)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed parsing torneTec Releases file.", e, true);
                // On a parse failure the map stays unchanged and the caller gets false.
                return false;
            }

            // read the structure
            var releasesList = from tag in this.doc.Descendants("Release")
                               select new ReleaseItem()
                               {
                                   CDBuildNumber = tag.Attribute("CDBuildNo").Value,
                                   CDVersion = tag.Attribute("CDVersion").Value,
                                   Name = tag.Attribute("CDName").Value
                               };

            foreach (var item in releasesList)
            {
                Add(item);
            }

            return true;
        }

        private void Add(ReleaseItem item)
        {
            if (!this.map.ContainsKey(item.CDBuildNumber))
            {
                this.map[item.CDBuildNumber] = new List<ReleaseItem>();
            }
            this.map[item.CDBuildNumber].Add(item);
        }

        internal string GetReleaseByCDBuildNumberAndVersion(string cdBuildNumber, string cdVersion)
        {
            string release = string.Empty;
            if (!string.IsNullOrWhiteSpace(cdBuildNumber) && this.map.ContainsKey(cdBuildNumber))
            {
                var items = this.map[cdBuildNumber];
                // The loop scans every item without breaking, so if two entries share both build
                // number and version, the later one in the document wins.
                foreach (var item in items)
                {
                    if (item.CDVersion == cdVersion)
                    {
                        release = item.Name;
                    }
                }
            }

            // Build number "0" or version "no CD" always yields an empty string, even when the map
            // holds a matching entry.
            if (cdBuildNumber == "0" || cdVersion == "no CD")
            {
                release = string.Empty;
            }
            return release;
        }
    }
}
