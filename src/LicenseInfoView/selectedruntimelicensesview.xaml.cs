/*
 * Shows the runtime licenses handed in by the caller. The list is stored before
 * InitializeComponent, so SelectedRuntimeLicenses is already set while the window's markup loads.
 * OK closes the window with DialogResult true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for SelectedRuntimeLicensesView.xaml
    /// </summary>
    public partial class SelectedRuntimeLicensesView : Window
    {
        public SelectedRuntimeLicensesView(List<RuntimeLicenseViewModel> selectedRuntimeLicenses)
        {
            SelectedRuntimeLicenses = selectedRuntimeLicenses;
            InitializeComponent();
        }

        public List<RuntimeLicenseViewModel> SelectedRuntimeLicenses { get; private set; }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
