/*
 * Keeps a lazily created single instance with a lookup from each dongle's license identification
 * number, as a string, to the dongle. The lookup is rebuilt from the session manager on Refresh.
 * Initialize must run before Refresh or IsAvailable, because Refresh reads the session manager
 * stored there. IsAvailable succeeds only when a runtime license's dongle number is a key of that
 * lookup, and otherwise returns an explanatory annotation.
 */
namespace torneTec.SessionManagerGUI.LicenseLifeAccessor
{
    using System;
    using System.Collections.Generic;

    using torneTec.SessionManagerGUI.LicenseInfoView;
    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerGUI.Utils;
    using torneTec.SessionManagerInterfaces;

    /// <summary>
    /// Interacts with WIBU to check whether certain licenses are valid.
    /// </summary>
    public class WibuLifeAccessor
    {
        static WibuLifeAccessor theInstance;
        ISessionManager sessionManager;

        /// <summary>
        /// maps dongleIdentification number to valid dongle info.
        /// </summary>
        Dictionary<String, IDongle> map = new Dictionary<String, IDongle>();

        WibuLifeAccessor()
        {

        }

        /// <summary>
        /// Singleton accessor.
        /// </summary>
        public static WibuLifeAccessor Instance
        {
            get
            {
                if (theInstance == null)
                    theInstance = new WibuLifeAccessor();

                return theInstance;
            }
        }

        public void Initialize(ISessionManager manager)
        {
            this.sessionManager = manager;
            this.Refresh();
        }

        
        /// <summary>
        /// Updates the internal map of valid dongles.
        /// </summary>
        public void Refresh()
        {
            // The session manager refreshes its dongle data before Dongles is read. Clearing the
            // map drops dongles that are no longer reported.
            sessionManager.RefreshDongleInformation();
            map.Clear();
            foreach (IDongle dongle in sessionManager.Dongles)
            {
                String id = dongle.LicenseIdentificationNumber.ToString();
                // The first dongle with a given id wins. Later ones with the same id are logged
                // and left out of the lookup.
                if (!map.ContainsKey(id))
                {
                    map[id] = dongle;
                }
                else
                {
                    MessageHandler.Instance.WriteToLog(string.Format("Found duplicate dongle with id: {0} - ignoring second: first: {1} second {2}", id, map[id].SerialLow + map[id].SerialHigh, dongle.SerialLow + dongle.SerialHigh), false);
                }
            }
        }

        public bool IsAvailable(RuntimeLicenseViewModel runtimeLicense, out string annotation)
        {
            bool bResult = true;
            annotation = String.Empty;
            // The dongle number must equal, character for character, the ToString form used as the
            // key in Refresh. Otherwise the license is reported unavailable.
            if (map.ContainsKey(runtimeLicense.License.DongleNumber) == false)
            {
                annotation = "WIBU execution key not found or invalid.";
                bResult = false;
            }
            return bResult;
        }
    }
}
