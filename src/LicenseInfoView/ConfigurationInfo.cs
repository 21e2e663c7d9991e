using System;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// This class contains all needed information about a device configuration to 
    /// display it in the application.
    /// </summary>
    public class ConfigurationInfo
    {
        /// <summary>
        /// Name of the device configuration
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Date of creation of the device configuration
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Optional free text shown with the configuration. It is not validated here and may be
        /// null or empty.
        /// </summary>
        public string Annotation { get; set; }
    }
}
