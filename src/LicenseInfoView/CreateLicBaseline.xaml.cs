/*
 * Code-behind for a dialog window that exposes an Annotation string. Annotation is set to an empty
 * string before InitializeComponent, so it is not null while the window is built. The OK handler
 * sets DialogResult to true, which closes a window opened with ShowDialog and returns true to the
 * caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for CreateLicBaseline.xaml
    /// </summary>
    public partial class CreateLicBaseline : Window
    {
        #region ATTRIBUTES

        #endregion ATTRIBUTES

        #region ACCESSORS

        #region Annotation

        public string Annotation { get; set; }

        #endregion

        #endregion ACCESSORS

        #region CONSTRUCTOR

        public CreateLicBaseline()
        {
            Annotation = string.Empty;
            InitializeComponent();
        }

        #endregion CONSTRUCTOR

        #region EVENT_HANDLING

        private void buttonCreateBaselineOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        #endregion EVENT_HANDLING

        #region USER_INTERFACE

        #endregion USER_INTERFACE
    }
}
