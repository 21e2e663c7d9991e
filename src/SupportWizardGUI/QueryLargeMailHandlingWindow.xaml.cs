/*
 * Modal dialog asking how a large support file should be delivered, showing its size in whole
 * megabytes. PrepareMail reports the choice once the dialog closes, and both buttons close it with
 * a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using torneTec.SessionManagerGUI.Properties;

namespace torneTec.SessionManagerGUI.SupportWizardGUI
{
    /// <summary>
    /// Interaction logic for QueryLargeMailHandlingWindow.xaml
    /// </summary>
    public partial class QueryLargeMailHandlingWindow : Window
    {
        internal bool PrepareMail { get; private set; } 

        public QueryLargeMailHandlingWindow(long fileSize)
        {
            PrepareMail = false;
            InitializeComponent();

            // The size is rounded up to whole MiB: 1,500,000 bytes gives about 1.43 and is shown
            // as 2.
            double mailAttachmentSizeInMB = Math.Ceiling(fileSize / 1048576.0);
            mailSizeText.Text = string.Format(Properties.Resources.SupView_EmailSizeHint, mailAttachmentSizeInMB);
        }

        private void prepareMailButton_Click(object sender, RoutedEventArgs e)
        {
            PrepareMail = true;
            DialogResult = true;
        }

        private void saveFileButton_Click(object sender, RoutedEventArgs e)
        {
            PrepareMail = false;
            DialogResult = true;
        }
    }
}
