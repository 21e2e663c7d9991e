/*
 * Holds a release's name plus its CD build number and CD version as plain strings.
 */
using torneTec.SupportManager.Interfaces;

namespace torneTec.SessionManagerGUI.FileAccessor
{
    public class ReleaseItem
    {
        public string Name { get; set; }
        public string CDBuildNumber { get; set; }
        public string CDVersion { get; set; }
    }
}
