using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Windows.Input;

namespace Peldenor.Cake.Desktop.ViewModels
{
    /// <summary>
    /// Contains the logic for app crash dialog.
    /// </summary>
    public class AppCrashDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// The value stays null until the user chooses a command; the view can treat any non-null
        /// value as a signal to close.
        /// </summary>
        private Boolean? dialogResult;

        /// <summary>
        /// Creates a new instance of the AppCrashDialogViewModel class.
        /// </summary>
        public AppCrashDialogViewModel()
        {
            this.CloseDialogCommand = new RelayCommand(this.CloseDialogCommand_Executed);
            this.SaveReportCommand = new RelayCommand(this.SaveReportCommand_Executed);
        }

        /// <summary>
        /// Gets or privately sets the dialog result, true if the user chose to save the report or false if the user chose to cancel the dialog.
        /// </summary>
        public Boolean? DialogResult
        {
            get { return this.dialogResult; }
            private set
            {
                // Set raises PropertyChanged only when the value actually changes, so the view is
                // told about the result once.
                this.Set(() => this.DialogResult, ref this.dialogResult, value);
            }
        }

        /// <summary>
        /// Gets or sets the user submitted message which explains the crash or problem.
        /// </summary>
        public String UserMessage { get; set; }

        /// <summary>
        /// Gets or sets the string representation of the app exception that occured.
        /// </summary>
        public String ExceptionString { get; set; }

        /// <summary>
        /// Gets or sets the file path to the report file if one already exists.
        /// </summary>
        public String TraceReportFilePath { get; set; }

        /// <summary>
        /// Gets a command used to close the dialog and save the report.
        /// </summary>
        public ICommand SaveReportCommand { get; private set; }

        /// <summary>
        /// Gets a command used to close the dialog without saving.
        /// </summary>
        public ICommand CloseDialogCommand { get; private set; }

        #region Private Methods

        private void CloseDialogCommand_Executed()
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// A result of true means only that the user asked to save; the view model does not save
        /// anything itself.
        /// </summary>
        private void SaveReportCommand_Executed()
        {
            this.DialogResult = true;
        }

        #endregion
    }
}
