/*
 * Dialog code for reviewing license configuration backups. The caller passes in the collection
 * shown in the grid, and the user ticks rows and deletes them after a confirmation. Removed items
 * are gathered in ToBeDeleted for the caller to read after the dialog closes. Rows whose
 * CanUserDelete is false cannot be ticked, because the editor for their IsSelected cell is
 * cancelled. The OK button closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using DevExpress.Xpf.Grid;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public partial class ManageLicenseBaseline : Window
    {
        public ManageLicenseBaseline(ObservableCollection<LicenseBackupItem> licenseBackups)
        {
            // Both properties are assigned before InitializeComponent, so they already hold values
            // when the XAML-defined components are created.
            this.ToBeDeleted = new List<LicenseBackupItem>();
            // The caller's collection itself is kept, so removals made here are visible to the
            // caller as well.
            this.LicenseBackups = licenseBackups;
            InitializeComponent();
        }

        public List<LicenseBackupItem> ToBeDeleted { get; set; }
        public ObservableCollection<LicenseBackupItem> LicenseBackups { get; private set; }

        #region Callbacks

        #region Button callbacks

        private void buttonManageLicOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return true.
            this.DialogResult = true;
        }

        private void tableViewLicenseConfigBackup_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
        }

        private void buttonDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // Selected items are copied to a separate list first, because removing from
            // LicenseBackups while enumerating it would throw.
            var selectedItems = new List<LicenseBackupItem>();
            foreach (var item in LicenseBackups)
            {
                if (item.IsSelected)
                {
                    selectedItems.Add(item);
                }
            }

            // The prompt appears even when no row is selected. Cancel leaves both LicenseBackups
            // and ToBeDeleted unchanged.
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay("Deletion of license configuration backups cannot be undone. Confirm to proceed by pressing OK or Cancel to abort.", 
                                  torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, false);

            if (result == MessageBoxResult.OK)
            {
                foreach (var item in selectedItems)
                {
                    // The flag is checked again on each copied item before it is moved from the
                    // grid collection to ToBeDeleted.
                    if (item.IsSelected)
                    {
                        LicenseBackups.Remove(item);
                        ToBeDeleted.Add(item);   
                    }
                }
            }
        }
        #endregion Button callbacks



        private void tableViewLicenseConfigBackup_ShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            TableView tableView = sender as TableView;
            if (tableView == null) return;

            GridColumn column = tableView.FocusedColumn;
            if (column == null) return;

            RowData rowData = tableView.FocusedRowData;
            var row = rowData.Row as LicenseBackupItem;
            if (row == null) return;

            // The editor is hidden for every focused cell in a LicenseBackupItem row, before the
            // column test runs.
            tableView.HideEditor();

            // For rows the user may not delete, cancelling the editor on the IsSelected column
            // keeps the checkbox from being changed.
            if (column.FieldName == @"IsSelected" && !row.CanUserDelete)
            {
                e.Cancel = true;
            }
        }

        #endregion Callbacks
    }
}
