/*
 * Wraps a license file path that is fixed at construction. It can raise property-change
 * notifications, but only when handlers are attached.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView
{
    using System.ComponentModel;
    using System.IO;

    public class LicenseFileInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public LicenseFileInfo(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
