/*
 * Lists the machine's network interfaces for a bound view. ReadToCache clears one static
 * ObservableCollection and fills it with one wrapper per interface from
 * NetworkInterface.GetAllNetworkInterfaces, and Clear empties it. Each wrapper exposes the
 * interface's description, name and physical address. All three show "--" when the wrapper holds
 * no interface, which happens only for the single placeholder row added when enumeration throws.
 * Because the collection is static and refilled in place, every binding to Table sees each
 * refresh.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Stores/Reads the information about the Mac-Address view
    /// </summary>
    public class MacAddressViewModel
    {
        #region Private members
        /// <summary>
        /// Shared by all callers and never reassigned, only cleared and refilled, so views bound to
        /// Table stay attached across refreshes.
        /// </summary>
        private static ObservableCollection<MacAddressViewModel> table = new ObservableCollection<MacAddressViewModel>();

        NetworkInterface networkInterface;

        /// <summary>
        /// Private, so rows come only from ReadToCache; a null interface marks the failure
        /// placeholder.
        /// </summary>
        private MacAddressViewModel(NetworkInterface networkInterface)
        {
            this.networkInterface = networkInterface;
        }
        #endregion

        #region Properties
        public String Description
        {
            get
            {
                if (this.networkInterface == null)
                {
                    return "--";
                }
                return this.networkInterface.Description;
            }
        }

        public String Name
        {
            get
            {
                if (this.networkInterface == null)
                {
                    return "--";
                }
                return this.networkInterface.Name;
            }
        }

        public String PhysicalAddress
        {
            get
            {
                if (this.networkInterface == null)
                {
                    return "--";
                }
                // PhysicalAddress.ToString yields the address bytes as hex digits with no
                // separators.
                return this.networkInterface.GetPhysicalAddress().ToString();
            }
        }

        public static ObservableCollection<MacAddressViewModel> Table
        {
            get { return MacAddressViewModel.table; }
        }

        #endregion

        public static void Clear()
        {
            MacAddressViewModel.table.Clear();
        }

        #region Private members
        internal static bool ReadToCache()
        {
            bool success = true;

            MacAddressViewModel.table.Clear();
            
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface networkInterface in interfaces)
                {
                    MacAddressViewModel macAddressView = new MacAddressViewModel(networkInterface);
                    MacAddressViewModel.table.Add(macAddressView);
                }                
            }
            catch (Exception e)
            {
                // Rows added before the exception stay in the table, followed by the placeholder,
                // and returning false tells the caller the list may be incomplete.
                success = false;
                MessageHandler.Instance.WriteExceptionToLog("Failed reading the network interfaces.", e, true);
                MacAddressViewModel macAddressView = new MacAddressViewModel(null);
                MacAddressViewModel.table.Add(macAddressView);
            }

            return success;
        }
        #endregion

    }
}
