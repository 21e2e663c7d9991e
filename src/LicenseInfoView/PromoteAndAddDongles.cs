using System;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Stores the unique ID's of dongles which have to be prpmoted.
    /// </summary>
    public class PromoteAndAddDongles
    {
        /// <summary>
        /// Only code in this assembly can create instances; LicenseID is fixed for the object's
        /// lifetime.
        /// </summary>
        internal PromoteAndAddDongles(String licenseID)
        {
            this.LicenseID = licenseID;
        }


        public Boolean IsSelected { get; set; }
        public String LicenseID { get; private set; }
    }
}
