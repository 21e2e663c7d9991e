/*
 * A WPF control that lets the user choose groups of support information, attach extra files and
 * write a problem description. It can then save everything through the support manager or have the
 * manager prepare an email. Each long job (SaveInformation, PrepareMail, CollectNow) runs on a
 * BackgroundWorker between StartProgressBar and StopProgressBar, which disable the control and
 * show a wait cursor. While PrepareMail runs off the UI thread, the nested AsyncDisplayMailError
 * moves its error messages and its large-mail question onto the dispatcher and hands the user's
 * answer back to the worker. The file list box is kept in step with
 * supportManager.AdditionalFiles, and the last saved path and its hyperlink feed a status line
 * that is refreshed on mouse and key input.
 */
using System;
using System.Xml;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SupportManager;
using torneTec.SupportManager.Interfaces;
using torneTec.SessionManagerInterfaces.Support;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.SupportWizardGUI
{
    /// <summary>
    /// The SupportWizardView class.
    /// </summary>
    public partial class SupportWizardView : UserControl, IUpdateView
    {
        #region private helper

        /// <summary>
        /// Support manager interface
        /// </summary>
        private ISupportManager supportManager;

        /// <summary>
        /// Path chosen in the last confirmed save dialog. It is set before the background save
        /// starts, so it names the file even if saving fails. The hyperlink click handler reads it
        /// to open the containing folder.
        /// </summary>
        private string lastSavedInformationFilePath;
        /// <summary>
        /// A new hyperlink is built for each confirmed save and shown by UpdateStatusText. It stays
        /// null until the first save is confirmed, and until then the status line stays empty.
        /// </summary>
        private Hyperlink lastSavedInformationFileLink;

        /// <summary>
        /// A mutable object passed to the UI thread. QueryLargeMailHandling fills in Answer and
        /// InformationFilePath, and the worker thread reads them back once Dispatcher.Invoke has
        /// returned.
        /// </summary>
        private class QueryLargeMailHandlingEventArgs
        {
            public long FileSize { get; private set; }
            public PrepareMailOption Answer { get; set; }
            public string InformationFilePath { get; set; }

            public QueryLargeMailHandlingEventArgs(long fileSize)
            {
                FileSize = fileSize;
                // Defaults that hold until QueryLargeMailHandling overwrites them. That method
                // assigns Answer on every exit path but sets the path only when the user picks a
                // save file.
                Answer = PrepareMailOption.Continue;
                InformationFilePath = string.Empty;
            }
        }

        /// <summary>
        /// Callback handed to supportManager.PrepareMail, which runs on a BackgroundWorker thread.
        /// Each call runs the view method directly when already on the UI thread. Otherwise it uses
        /// a synchronous Dispatcher.Invoke at Send priority, so the calling thread waits until the
        /// message box or dialog is closed.
        /// </summary>
        private class AsyncDisplayMailError : IDisplayMailError
        {
            private SupportWizardView view;

            public AsyncDisplayMailError(SupportWizardView view)
            {
                this.view = view;
            }

            public void DisplayError(string errorMessage)
            {
                if (view.Dispatcher.CheckAccess())
                {
                    view.DisplayMailError(errorMessage);
                }
                else
                {
                    // Invoke rather than BeginInvoke keeps the worker waiting until the user has
                    // dismissed the error box, so mail preparation does not go on behind it.
                    view.Dispatcher.Invoke
                        (System.Windows.Threading.DispatcherPriority.Send, 
                        new Action(() => view.DisplayMailError(errorMessage)));
                }
            }

            public PrepareMailOption QueryLargeMailHandling(long fileSize, out string informationFilePath)
            {
                QueryLargeMailHandlingEventArgs args = new QueryLargeMailHandlingEventArgs(fileSize);
                if (view.Dispatcher.CheckAccess())
                {
                    view.QueryLargeMailHandling(args);
                }
                else
                {
                    view.Dispatcher.Invoke
                        (System.Windows.Threading.DispatcherPriority.Send,
                        new Action(() => view.QueryLargeMailHandling(args)));
                }
                // These are read only after Invoke has returned, so the UI thread has finished
                // writing them. The path is non-empty only when the user chose a save file, which
                // is the LargeButton case.
                informationFilePath = args.InformationFilePath;
                return args.Answer;
            }
        }

        /// <summary>
        /// Created once in the constructor and reused for every email preparation.
        /// </summary>
        private AsyncDisplayMailError displayMailError;

        /// <summary>
        /// Reads the innerText content of an element from a XML document.
        /// </summary>
        /// <param name="doc">parsed XML document</param>
        /// <param name="elementName">element to read</param>
        /// <returns>innerText content or <see cref="String.Empty"/> if not found</returns>
        private static string GetElementText(XmlDocument doc, string elementName)
        {
            // Only the first matching element anywhere in the document counts; with two
            // ProductName elements, the first one's text is returned. If none is found, the result
            // is the empty string.
            string text = string.Empty;
            XmlNodeList nodes = doc.GetElementsByTagName(elementName);
            if (nodes.Count > 0)
            {
                text = nodes[0].InnerText;
            }
            return text;
        }

        /// <summary>
        /// Set the required checkboxes
        /// </summary>
        private void SelectBasicInformation()
        {
            // The first group is selected and every other group is cleared; with three groups the
            // result is true, false, false. An empty collection is left as is.
            // WarnLongTermOperation likewise treats the first group as exempt from its warning.
            bool first = true;
            foreach (ISupportInformationGroup infoGroup in supportManager.InformationGroups)
            {
                infoGroup.IsSelected = first;
                first = false;
            }
        }
        #endregion

        /// <summary>
        /// UserControl constructor
        /// </summary>
        public SupportWizardView(ISupportManager supportManager)
        {
            this.supportManager = supportManager;

            this.InitializeComponent();
            // The manager is the binding source for the XAML, including the description text box
            // that ShowProgramFaultInfo pushes back explicitly.
            this.DataContext = supportManager;
            displayMailError = new AsyncDisplayMailError(this);
            // The preview handlers refresh the status text on any mouse or key input in the
            // control. This replaces a completion message left by StopProgressBar with the
            // last-saved link, if there is one.
            this.PreviewMouseDown += new MouseButtonEventHandler(this.SupportWizardView_PreviewMouseDown);
            this.PreviewKeyDown += new KeyEventHandler(this.SupportWizardView_PreviewKeyDown);

            this.InitializeSupportInfos();
            this.InitializeAdditionalFilesList();

            // The default selection is applied last, after the tree handlers and the file list are
            // set up.
            SelectBasicInformation();
        }

        /// <summary>
        /// Shows additional data about a program fault report.
        /// </summary>
        /// <param name="fileName">file containing the fault report</param>
        internal void ShowProgramFaultInfo(string fileName, bool appendDescription)
        {
            // The description is built from the fault report. With no file name it is just the
            // generic fault message. The timestamp is the current UTC time in the "u" universal
            // sortable format, computed once and used in every branch.
            string description = string.Empty;
            string nowDateTime = DateTime.UtcNow.ToString("u");
            if (string.IsNullOrEmpty(fileName))
            {
                description = string.Format(Properties.Resources.SupView_Info_GenericProgramFault, nowDateTime);
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external resources such as DTDs referenced by the report are
                // not fetched while it loads.
                doc.XmlResolver = null;
                try
                {
                    // Any load or read failure jumps to the catch. That discards whatever had been
                    // appended so far and uses the generic fault message instead.
                    doc.Load(fileName);
                    string productName = GetElementText(doc, "ProductName");
                    string modulePath = GetElementText(doc, "ModulePath");
                    string dumpFile = GetElementText(doc, "DumpFile");
                    // Example: ProductName and ModulePath are present and DumpFile is empty. The
                    // result is the product fault line plus the faulting-module line, with no
                    // dump-file line.
                    if (string.IsNullOrEmpty(productName))
                    {
                        description += string.Format(Properties.Resources.SupView_Info_GenericProgramFault, nowDateTime);
                    }
                    else
                    {
                        description += string.Format(Properties.Resources.SupView_Info_ProgramFault, productName, nowDateTime);
                    }
                    if (!string.IsNullOrEmpty(modulePath))
                    {
                        description += string.Format(Properties.Resources.SupView_Info_FaultingModule, modulePath);
                    }
                    if (!string.IsNullOrEmpty(dumpFile))
                    {
                        description += string.Format(Properties.Resources.SupView_Info_DumpFile, dumpFile);
                    }
                }
                catch (Exception)
                {
                    // Failed to parse crash report 
                    description = string.Format(Properties.Resources.SupView_Info_GenericProgramFault, nowDateTime);
                }
            }
            // The prompt to describe the user's actions is appended in every case, including after
            // a parse failure.
            description += Properties.Resources.SupView_Info_DescribeActions;

            if (appendDescription)
            {
                // UpdateSource first pushes the text box's current text into the bound
                // description, so text the user typed but the binding has not yet committed is
                // kept when the existing value is read.
                this.textBoxDescription.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                string existingDescription = this.supportManager.UserInformation.Description;
                if (!string.IsNullOrEmpty(existingDescription))
                {
                    // The existing text comes first, then three newline characters, which leave
                    // two blank lines before the new fault text.
                    description = string.Format("{0}\n\n\n{1}", existingDescription, description);
                }
            }

            // This replaces the whole description; when appendDescription is false, any earlier
            // user text is lost.
            this.supportManager.UserInformation.Description = description;
        }

        /// <summary>
        /// Initializes additional files list
        /// </summary>
        private void InitializeAdditionalFilesList()
        {
            // Copies the manager's list into the list box once; after that the add and remove
            // handlers change both collections together.
            foreach (string fileName in this.supportManager.AdditionalFiles)
            {
                this.listBoxFiles.Items.Add(fileName);
            }
            this.UpdateFileButtons();
        }

        /// <summary>
        /// Initializes support infos
        /// </summary>
        private void InitializeSupportInfos()
        {
            // Selection changes drive the preview pane, and the preview mouse handler lets a click
            // on a check box in the tree toggle it.
            this.treeViewInformation.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(this.treeViewInformation_SelectedItemChanged);
            this.treeViewInformation.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(this.treeViewInformation_PreviewMouseLeftButtonDown);
        }

        /// <summary>
        /// Updates the status text about the current transaction.
        /// </summary>
        private void UpdateStatusText()
        {
            // Clearing first stops repeated calls from stacking duplicate runs. With no saved file
            // yet, the status line is left empty.
            this.textBlockInfo.Inlines.Clear();
            if (lastSavedInformationFileLink != null)
            {
                this.textBlockInfo.Inlines.Add(new Run(Properties.Resources.SupView_LastSavedInformation));
                this.textBlockInfo.Inlines.Add(lastSavedInformationFileLink);
            }
        }

        /// <summary>
        /// Handles the Click event of the lastSavedInformationFileLink control.
        /// Opens the folder in explorer and selects the file.
        /// </summary>
        private void lastSavedInformationFileLink_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(lastSavedInformationFilePath))
            {
                FileInfo fileInfo = new FileInfo(lastSavedInformationFilePath);
                // The shell "explore" verb opens the containing folder, not the file itself.
                ProcessStartInfo psi = new ProcessStartInfo(fileInfo.DirectoryName);
                psi.UseShellExecute = true;
                psi.Verb = "explore";
                try
                {
                    Process.Start(psi);
                }
                catch (Exception)
                {
                    // A failure to start the shell is logged and shown as information; it is not
                    // rethrown.
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        string.Format(Properties.Resources.SupView_Info_CannotOpenFolder, fileInfo.DirectoryName),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Handles the PreviewMouseDown event of the SupportWizardView control.
        /// </summary>
        private void SupportWizardView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.UpdateStatusText();
        }


        /// <summary>
        /// Handles the PreviewKeyDown event of the SupportWizardView control.
        /// </summary>
        private void SupportWizardView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            this.UpdateStatusText();
        }

        /// <summary>
        /// Handles the SelectedItemChanged event of the treeViewInformation control.
        /// </summary>
        private void treeViewInformation_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            // Selections that are not ISupportInformationWrapper arrive as null, which clears the
            // preview and leaves the label name empty.
            ShowDisplayRepresentation(e.NewValue as ISupportInformationWrapper);
        }

        /// <summary>
        /// Handles the PreviewMouseLeftButtonDown event of the treeViewInformation control.
        /// </summary>
        private void treeViewInformation_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            if (fe != null)
            {
                // The clicked element belongs to a check box's template, so the check box is
                // toggled here. Marking the event handled keeps it from reaching the check box and
                // the tree item, so the box is not toggled a second time.
                CheckBox cb = fe.TemplatedParent as CheckBox;
                if (cb != null)
                {
                    // IsChecked is a nullable bool; both null and false become true, and only true
                    // becomes false.
                    if (cb.IsChecked == true)
                    {
                        cb.IsChecked = false;
                    }
                    else
                    {
                        cb.IsChecked = true;
                    }

                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles the KeyDown event of the treeViewInformation control.
        /// </summary>
        private void treeViewInformation_KeyDown(object sender, KeyEventArgs e)
        {
            // Space toggles IsSelected on the selected tree item when it implements ISelectable;
            // null turns to true, as false does.
            if (e.Key == Key.Space)
            {
                ISelectable selectable = this.treeViewInformation.SelectedItem as ISelectable;
                if (selectable != null)
                {
                    if (selectable.IsSelected == true)
                    {
                        selectable.IsSelected = false;
                    }
                    else
                    {
                        selectable.IsSelected = true;
                    }

                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the buttonSelectBasic control.
        /// </summary>
        private void buttonSelectBasic_Click(object sender, RoutedEventArgs e)
        {
            SelectBasicInformation();
        }

        /// <summary>
        /// Handles the Click event of the buttonSelectAll control.
        /// </summary>
        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Every group is set to true, including the first one that SelectBasicInformation
            // always keeps.
            foreach (ISupportInformationGroup infoGroup in supportManager.InformationGroups)
            {
                infoGroup.IsSelected = true;
            }
        }

        /// <summary>
        /// Returns false only when the user cancels the confirmation. No prompt appears when only
        /// the first group is selected or nothing is. Because the test is "!= false", a null
        /// IsSelected counts as selected.
        /// </summary>
        private bool WarnLongTermOperation()
        {
            bool perform = true;

            // Check to see if collecting information might take very long
            MessageBoxResult result;
            bool first = true;
            foreach (ISupportInformationGroup infoGroup in supportManager.InformationGroups)
            {
                if (first)
                {
                    // The first is usually the required information group - no warning for this
                    first = false;
                    continue;
                }
                if (infoGroup.IsSelected != false)
                {
                    result = MessageHandler.Instance.WriteToLogAndDisplay(
                        Properties.Resources.SupView_Msg_ConfirmCollection,
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Cancel)
                    {
                        perform = false;
                    }
                    // The loop breaks after the first selected group, so the user is asked at most
                    // once however many groups are selected.
                    break;
                }
            }

            return perform;
        }

        /// <summary>
        /// Handles the Click event of the buttonSave control.
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            if (WarnLongTermOperation())
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Filter = Properties.Resources.SupView_ZipFilesFilter;
                // The last folder lives in application settings. The value StoreLastDirectory
                // returns is stored and saved even when the dialog is cancelled; it is given the
                // dialog result to decide what to keep.
                dialog.InitialDirectory = MruPathAccessor.GetLastDirectory(
                    Properties.Settings.Default.LastSupportInfoPath);
                bool? dialogResult = dialog.ShowDialog();
                Properties.Settings.Default.LastSupportInfoPath = MruPathAccessor.StoreLastDirectory(
                    dialogResult, Properties.Settings.Default.LastSupportInfoPath, dialog.FileName);
                Properties.Settings.Default.Save();
                if (dialogResult == true)
                {
                    // Set on the UI thread before the worker starts, and the DoWork delegate reads
                    // the field. StartProgressBar disables the control until the save completes,
                    // so no second save can change the field meanwhile.
                    this.lastSavedInformationFilePath = dialog.FileName;
                    FileInfo fileInfo = new FileInfo(lastSavedInformationFilePath);

                    // The link is created before saving, so it appears in the status line even if
                    // the save fails.
                    lastSavedInformationFileLink = new Hyperlink();
                    lastSavedInformationFileLink.Click +=
                        new RoutedEventHandler(this.lastSavedInformationFileLink_Click);
                    lastSavedInformationFileLink.Inlines.Add(new Run(fileInfo.Name));

                    StartProgressBar(Properties.Resources.SupView_CollectingInformation);

                    BackgroundWorker bgw = new BackgroundWorker();
                    bgw.WorkerReportsProgress = true;

                    bgw.DoWork += delegate(object obj, DoWorkEventArgs args)
                    {
                        // Runs on a thread-pool thread; any exception is caught by
                        // BackgroundWorker and reported as args.Error in RunWorkerCompleted.
                        supportManager.SaveInformation(lastSavedInformationFilePath);
                    };
                    // RunWorkerCompleted runs on the UI thread, because the worker was started
                    // from it, so it can update the controls directly.
                    bgw.RunWorkerCompleted += delegate(object obj, RunWorkerCompletedEventArgs args)
                    {
                        // A null status text makes StopProgressBar call UpdateStatusText, which
                        // shows the new last-saved link.
                        StopProgressBar(null /* statusText */);
                        if (args.Error != null)
                        {
                            // The exception is logged with its details first, then a short message
                            // is shown to the user.
                            MessageHandler.Instance.WriteExceptionToLog(
                                string.Format("Failed saving support information to file: {0}", lastSavedInformationFilePath),
                                args.Error, true);

                            MessageHandler.Instance.WriteToLogAndDisplay(
                                string.Format(Properties.Resources.SupView_FailedToSaveFile, lastSavedInformationFilePath),
                                Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
                        }
                    };

                    bgw.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the buttonEmail control.
        /// </summary>
        private void buttonEmail_Click(object sender, RoutedEventArgs e)
        {
            if (WarnLongTermOperation())
            {
                // There is no file dialog here. PrepareMail may call displayMailError from the
                // worker thread, both for errors and for the large-mail question.
                StartProgressBar(Properties.Resources.SupView_CollectingInformation);

                BackgroundWorker bgw = new BackgroundWorker();
                bgw.WorkerReportsProgress = true;

                bgw.DoWork += delegate(object s, DoWorkEventArgs args)
                {
                    // The returned PrepareMailOption is boxed into args.Result and unboxed in the
                    // completion handler.
                    args.Result = supportManager.PrepareMail(displayMailError);
                };
                bgw.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
                {
                    // The "email prepared" status text is set in every case, even after an error
                    // or a cancelled large-mail dialog.
                    StopProgressBar(Properties.Resources.SupView_EmailPrepared);
                    if (args.Error != null)
                    {
                        DisplayMailError(args.Error.Message);
                    }
                    else
                    {
                        // The success message appears only when PrepareMail returned Continue;
                        // LargeButton and CancelButton end without a further message here.
                        if (!args.Cancelled)
                        {
                            PrepareMailOption result = (PrepareMailOption)args.Result;
                            if (result == PrepareMailOption.Continue)
                            {
                                MessageHandler.Instance.WriteToLogAndDisplay(
                                    Properties.Resources.SupView_Msg_EMailPrepared, Properties.Resources.IM_CaptionInstallationManager,
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }
                };

                bgw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Used both by the thread-marshalling callback and for exceptions that escape PrepareMail.
        /// It places the message into the mail-failure text.
        /// </summary>
        private void DisplayMailError(string errorMessage)
        {
            MessageHandler.Instance.WriteToLogAndDisplay(
                string.Format(Properties.Resources.SupView_Msg_EMailPreparationFailed, errorMessage),
                Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Runs on the UI thread. Accepting the dialog with PrepareMail set gives Continue.
        /// Accepting it without that and then confirming the save dialog gives LargeButton with the
        /// chosen path. Cancelling either dialog gives CancelButton.
        /// </summary>
        private void QueryLargeMailHandling(QueryLargeMailHandlingEventArgs args)
        {
            QueryLargeMailHandlingWindow dialog = new QueryLargeMailHandlingWindow(args.FileSize);
            // The owner ties the modal dialog to the window that hosts this control.
            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() == true)
            {
                if (dialog.PrepareMail)
                {
                    args.Answer = PrepareMailOption.Continue;
                    return;
                }

                // The save-folder memory uses its own setting, separate from the one
                // buttonSave_Click uses, and is saved even if this dialog is cancelled.
                Microsoft.Win32.SaveFileDialog sd = new Microsoft.Win32.SaveFileDialog();
                sd.Filter = Properties.Resources.SupView_ZipFilesFilter;
                sd.InitialDirectory = MruPathAccessor.GetLastDirectory(
                    Properties.Settings.Default.LastLargeMailPath);
                bool? dialogResult = sd.ShowDialog();
                Properties.Settings.Default.LastLargeMailPath = MruPathAccessor.StoreLastDirectory(
                    dialogResult, Properties.Settings.Default.LastLargeMailPath, sd.FileName);
                Properties.Settings.Default.Save();

                if (dialogResult == true)
                {
                    args.Answer = PrepareMailOption.LargeButton;
                    args.InformationFilePath = sd.FileName;
                    return;
                }
                args.Answer = PrepareMailOption.CancelButton;
                return;
            }
            args.Answer = PrepareMailOption.CancelButton;
            return;
        }

        /// <summary>
        /// Handles the Click event of the buttonPreview control.
        /// </summary>
        private void buttonPreview_Click(object sender, RoutedEventArgs e)
        {
            ISupportInformationWrapper supportInformation =
                this.treeViewInformation.SelectedItem as ISupportInformationWrapper;
            if (supportInformation != null)
            {
                ICollectSupportInformation collectSupportInfo =
                    supportInformation.CollectInformation;
                if (collectSupportInfo != null)
                {
                    // Passing null clears the preview text and hides the preview button while
                    // collection runs.
                    ShowDisplayRepresentation(null /* supportInformation */);
                    StartProgressBar(Properties.Resources.SupView_CollectingInformation);

                    BackgroundWorker bgw = new BackgroundWorker();
                    bgw.WorkerReportsProgress = true;

                    bgw.DoWork += delegate(object obj, DoWorkEventArgs args)
                    {
                        // Only the selected item's information is collected, and this happens on
                        // the worker thread.
                        collectSupportInfo.CollectNow();
                    };
                    bgw.RunWorkerCompleted += delegate(object obj, RunWorkerCompletedEventArgs args)
                    {
                        StopProgressBar(Properties.Resources.SupView_InformationCollected);
                        // The tree's current selection is read again here rather than the captured
                        // item. The control stays disabled during collection, so the selection
                        // cannot be changed through it in the meantime.
                        ShowDisplayRepresentation(this.treeViewInformation.SelectedItem as ISupportInformationWrapper);
                    };

                    bgw.RunWorkerAsync();
                 }
            }
        }

        /// <summary>
        /// Shows the display representation of the support information.
        /// </summary>
        private void ShowDisplayRepresentation(ISupportInformationWrapper supportInformation)
        {
            // Every call starts from empty text in normal style with the preview button hidden;
            // the branches below then turn on what they need.
            this.textBoxDisplayRepresentation.Text = string.Empty;
            this.textBoxDisplayRepresentation.FontStyle = FontStyles.Normal;
            this.buttonPreview.Visibility = Visibility.Collapsed;
            string informationName = "";
            if (supportInformation != null)
            {
                informationName = supportInformation.DisplayName;
                ICollectSupportInformation collectSupportInfo =
                    supportInformation.CollectInformation;
                // Information with a collector that has not collected yet shows the italic hint
                // and the preview button. Otherwise the stored representation is shown.
                if (collectSupportInfo != null && !collectSupportInfo.IsCollected)
                {
                    this.textBoxDisplayRepresentation.Text = Properties.Resources.SupView_PreviewHint;
                    this.textBoxDisplayRepresentation.FontStyle = FontStyles.Italic;
                    this.buttonPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    string representation = supportInformation.DisplayRepresentation;

                    // A null representation is shown as a collection error using
                    // LastDisplayRepresentationError. An empty string is shown as the "no
                    // information" text. Both cases use italics.
                    if (representation == null)
                    {
                        representation = string.Format(Properties.Resources.SupView_InformationCollectionError,
                            supportInformation.LastDisplayRepresentationError);
                        this.textBoxDisplayRepresentation.FontStyle = FontStyles.Italic;
                    }
                    else if (representation.Length == 0)
                    {
                        representation = Properties.Resources.SupView_NoInformationProvided;
                        this.textBoxDisplayRepresentation.FontStyle = FontStyles.Italic;
                    }

                    this.textBoxDisplayRepresentation.Text = representation;
                }
            }

            // The label is updated in every case; with null input the name in it is empty.
            this.accessTextPreviewLabel.Text =
                string.Format(Properties.Resources.SupView_PreviewLabelFormat, informationName);
        }

        /// <summary>
        /// Each call needs a matching StopProgressBar, which the RunWorkerCompleted handlers
        /// provide. The wait cursor is set through Mouse.OverrideCursor for the whole application.
        /// </summary>
        private void StartProgressBar(string statusText)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Disabling the whole control blocks every button and input while background work
            // runs.
            this.IsEnabled = false;

            this.textBlockInfo.Visibility = Visibility.Collapsed;
            // The progress bar's visibility is also the busy flag that IsClosing checks.
            this.progressBarCollecting.Visibility = Visibility.Visible;
            this.textBlockProgress.Visibility = Visibility.Visible;
            this.textBlockProgress.Text = statusText;
        }

        private void StopProgressBar(string statusText)
        {
            this.textBlockProgress.Visibility = Visibility.Collapsed;
            this.progressBarCollecting.Visibility = Visibility.Collapsed;
            this.textBlockInfo.Visibility = Visibility.Visible;
            this.IsEnabled = true;
            // With null or empty text, the status line is rebuilt with the last-saved link.
            if (String.IsNullOrEmpty(statusText))
            {
                this.UpdateStatusText();
            }
            else
            {
                // Setting Text replaces the inlines, link included, until the next mouse or key
                // press calls UpdateStatusText.
                this.textBlockInfo.Text = statusText;
            }
            // The cursor is restored last, after the control has been enabled again.
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Handles the Click event of the buttonAddFile control.
        /// </summary>
        private void buttonAddFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = Properties.Resources.SupView_AllFilesFilter;
            // Several files can be picked at once. FileName holds only the first of them, which is
            // what StoreLastDirectory receives.
            dialog.Multiselect = true;
            dialog.InitialDirectory = MruPathAccessor.GetLastDirectory(
                Properties.Settings.Default.LastAddFileSupportInfoPath);
            bool? dialogResult = dialog.ShowDialog();
            Properties.Settings.Default.LastAddFileSupportInfoPath = MruPathAccessor.StoreLastDirectory(
                dialogResult, Properties.Settings.Default.LastAddFileSupportInfoPath, dialog.FileName);
            Properties.Settings.Default.Save();
            if (dialogResult == true)
            {
                foreach (string fileName in dialog.FileNames)
                {
                    // Duplicates are checked against the list box rather than the manager list.
                    // Because both are kept in step, a file already present is skipped in both.
                    if (!this.listBoxFiles.Items.Contains(fileName))
                    {
                        this.supportManager.AdditionalFiles.Add(fileName);
                        this.listBoxFiles.Items.Add(fileName);
                   }
                }
            }
            this.UpdateFileButtons();
        }

        /// <summary>
        /// Handles the Click event of the buttonRemoveFile control.
        /// </summary>
        private void buttonRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            System.Collections.IList items = this.listBoxFiles.SelectedItems;
            // Iterates backwards because SelectedItems is a live list: removing a file from Items
            // also removes it from the selection, and walking forwards would skip entries.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                string fileName = (string)items[i];
                this.supportManager.AdditionalFiles.Remove(fileName);
                this.listBoxFiles.Items.Remove(fileName);
            }
            this.UpdateFileButtons();
        }

        /// <summary>
        /// Handles the Click event of the buttonRemoveAllFiles control.
        /// </summary>
        private void buttonRemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            // Both lists are emptied together so they stay in step.
            this.supportManager.AdditionalFiles.Clear();
            this.listBoxFiles.Items.Clear();
            this.UpdateFileButtons();
        }

        /// <summary>
        /// Handles the SelectionChanged event of the listBoxFiles control.
        /// </summary>
        private void listBoxFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateFileButtons();
        }

        /// <summary>
        /// Updates the File buttons.
        /// </summary>
        private void UpdateFileButtons()
        {
            // Remove needs at least one selected file and Remove All needs at least one listed
            // file. Every change to the list or the selection ends by calling this method.
            this.buttonRemoveFile.IsEnabled = (0 < this.listBoxFiles.SelectedItems.Count);
            this.buttonRemoveAllFiles.IsEnabled = (0 < this.listBoxFiles.Items.Count);
        }

        /// <summary>
        /// Handles the IsClosing event of the parent window
        /// </summary>
        internal void IsClosing(object sender, CancelEventArgs e)
        {
            // The prompt appears only while a background operation is running. Otherwise e.Cancel
            // is left as it arrived. Answering Yes lets the close go ahead; No cancels it.
            if (this.progressBarCollecting.Visibility == Visibility.Visible)
            {
                if (MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.SupView_CloseApplication, Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// IUpdateView member; it only refreshes the status line with the last-saved link.
        /// </summary>
        public void Update()
        {
            this.UpdateStatusText();
        }
    }
}
