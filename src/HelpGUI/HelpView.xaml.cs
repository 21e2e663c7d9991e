using System.Windows.Controls;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.HelpGUI
{
    /// <summary>
    /// The Help tab: the program's version and what its tabs and options do.
    /// </summary>
    public partial class HelpView : UserControl
    {
        public HelpView(ISessionManager sessionManager)
        {
            this.InitializeComponent();
            this.textBlockTitle.Text = Properties.Resources.ProductName + " " + Properties.Resources.IM_TornetecProductVersion;
        }
    }
}
