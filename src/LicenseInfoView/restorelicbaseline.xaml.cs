/*
 * Lets the user choose one license backup and hands the choice back to the caller. The backups
 * passed in are kept in a private list. On load, and whenever the show-all checkbox changes, that
 * list is sorted, reversed and copied into LicenseBackups, either in full or capped at 25 items.
 * OK stores the combo box selection in SelectedBackup and closes with DialogResult true only if an
 * item is selected.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Properties;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for RestoreLicBaseline.xaml
    /// </summary>
    public partial class RestoreLicBaseline : Window
    {
        private List<LicenseBackupItem> source;

        /// <summary> 
        /// Array of available license backup items. 
        /// </summary> 
        public System.Collections.ObjectModel.ObservableCollection<LicenseBackupItem> LicenseBackups { get; private set; } 


        public RestoreLicBaseline(System.Collections.ObjectModel.ObservableCollection<torneTec.SessionManagerGUI.Utils.LicenseBackupItem> licenseBackups)
        {
            // Copies the caller's collection so that the in-place sort and reverse below never
            // reorder it.
            source = new List<LicenseBackupItem>(licenseBackups);
            // Starts empty and is filled only by FilterNewestBaselines, first when the window is
            // loaded.
            LicenseBackups = new System.Collections.ObjectModel.ObservableCollection<torneTec.SessionManagerGUI.Utils.LicenseBackupItem>();
            
            InitializeComponent();
        }

        /// <summary> 
        /// The selected license backup item 
        /// </summary> 
        internal LicenseBackupItem SelectedBackup { get; private set; } 
  
        private void buttonRestoreLicOk_Click(object sender, RoutedEventArgs e)
        {
            // The "as" cast yields null when nothing is selected, so the dialog stays open and a
            // hint is shown instead.
            SelectedBackup = comboBoxLicenseBaselineItems.SelectedItem as LicenseBackupItem;
            if (SelectedBackup != null)
            {
                this.DialogResult = true;
            }
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay("Select a license configuration backup first or press Cancel to abort.",
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
            }
        }

        private void windowRestoreLicenseBaseline_Loaded(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }

        private void FilterNewestBaselines()
        {
            // The selection is remembered before the list is rebuilt so that the same item can be
            // selected again afterwards.
            object wasSelected = comboBoxLicenseBaselineItems.SelectedItem;
            LicenseBackups.Clear();
            // Sorts with the items' own ordering, then reverses to descending order, so the
            // 25-item cap keeps the items that sort last. Re-sorting on every call gives the same
            // order each time.
            source.Sort();
            source.Reverse();

            if (checkBoxRestoreLicShowAll.IsChecked == true)
            {
                foreach (LicenseBackupItem item in source)
                {
                    LicenseBackups.Add(item);
                }
            }
            else
            {
                // For example, with 40 backups only the first 25 after reversal are added; with 10
                // backups all 10 are added.
                int i = 0;
                foreach (LicenseBackupItem item in source)
                {
                    if (i >= 25)
                    {
                        break;
                    }
                    LicenseBackups.Add(item);
                    ++i;
                }
            }

            LicenseBackupItem toReplace = wasSelected as LicenseBackupItem;
            // The former item is reselected only if it survived the cap; otherwise the combo box
            // is left without that selection.
            if (toReplace != null)
            {
                // select the former item if still contained
                if (LicenseBackups.Contains(toReplace))
                {
                    comboBoxLicenseBaselineItems.SelectedItem = wasSelected;
                }
            }
        }

        private void checkBoxRestoreLicShowAll_Checked(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }

        private void checkBoxRestoreLicShowAll_Unchecked(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }
    }
}
