/*
 * Plain data holder pairing a key name with a build number and two version strings; it has no
 * logic.
 */
namespace torneTec.SessionManagerGUI.FileAccessor
{
    public class KeyFileItem
    {
        public int CdBuildNumber { get; set; }

        public string CdVersion { get; set; }

        public string Version { get; set; }

        public string KeyName { get; set; }
    }
}
