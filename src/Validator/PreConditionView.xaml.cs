using System.Windows;

namespace torneTec.SessionManagerGUI.Validator
{
    /// <summary>
    /// Lists the restrictions of the program's functionality and checks them again on request.
    /// </summary>
    public partial class PreConditionView : Window
    {
        private readonly PreconditionValidator validator;
        private bool refreshed;

        public PreConditionView(PreconditionValidator validator)
        {
            this.validator = validator;
            this.InitializeComponent();
            this.DataContext = validator;
        }

        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            this.validator.Refresh();
            this.refreshed = true;
        }

        /// <summary>
        /// The dialog result tells the owner whether the restrictions may have changed.
        /// </summary>
        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = this.refreshed;
        }
    }
}
