/*
 * Writes the page's sensor configuration to the selected sensor as soon as the page becomes
 * current, and shows the progress of the write. The service call returns a task, and its progress
 * callback fills ProgressPercentage and ProgressMessage. A continuation on that task clears
 * IsBusy, shows either a completion or an error message, and asks WPF to requery commands. While
 * IsBusy is set, IsValid returns false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Peldenor.UsbhInlineCalibrationWizard.Resources;
using Peldenor.UsbhInlineCalibrationWizard.Services;
using System.Windows.Input;

namespace Peldenor.UsbhInlineCalibrationWizard.ViewModels
{
    public class ProgramPageViewModel : WizardPageViewModelBase
    {
        #region Fields
        /// <summary>
        /// Stays null with the design-time constructor, and ProgramSensor then does nothing.
        /// </summary>
        IUsbhInlineService inlineService;

        int progressPercentage;
        string progressMessage;
        #endregion

        #region Initialization
		/// <summary>
		/// Design-time only; it throws outside the designer.
		/// </summary>
		internal ProgramPageViewModel()
		{
			if (!IsInDesignMode)
			{
				throw new InvalidOperationException("Must be in design mode to call this constructor.");
			}
		}

        public ProgramPageViewModel(IUsbhInlineService inlineService)
        {
            this.inlineService = inlineService;
            DisplayName = UsbhInlineCalibrationWizard.Resources.Strings.ProgramSensorPageTitle;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Becoming the current page starts programming immediately, and only on the transition to
        /// true.
        /// </summary>
        public override bool IsCurrentPage
        {
            get
            {
                return base.IsCurrentPage;
            }

            set
            {
                if (base.IsCurrentPage != value)
                {
                    base.IsCurrentPage = value;
                    if (IsCurrentPage)
                    {
                        // ProgramSensor does not wait on the returned task, so this setter returns
                        // without waiting for the write to finish.
                        ProgramSensor();
                    }
                }
            }
        }

        /// <summary>
        /// Only stores a configuration that differs; it raises no notification of its own here.
        /// </summary>
        public override InlineSensorConfiguration SensorConfiguration
        {
            get { return base.SensorConfiguration; }
            set
            {
                if (!Equals(base.SensorConfiguration, value))
                {
                    base.SensorConfiguration = value;
                }
            }
        }
            
        public int ProgressPercentage
        {
            get { return progressPercentage; }
            set { Set(() => ProgressPercentage, ref progressPercentage, value); }
        }

        public string ProgressMessage
        {
            get { return progressMessage; }
            set { Set(() => ProgressMessage, ref progressMessage, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Blocks navigation while the write is running.
        /// </summary>
        public override bool IsValid()
        {
            // IsBusy is set before the write starts and cleared in the continuation, whether the
            // write failed or not.
            return !IsBusy;
        }

        void ProgramSensor()
        {
			if (inlineService != null)
			{
                // Set before the task is created, so IsValid is already false when the write
                // begins.
                IsBusy = true;
				// The progress callback sleeps 250 ms on each report so each step stays visible;
				// this slows the whole write.
				var task = inlineService.WriteInlineSensorConfiguration(SelectedInlineSensor, SensorConfiguration, (p, s) =>
				{
					ProgressPercentage = p;
					ProgressMessage = s;
                    System.Threading.Thread.Sleep(250);
				}, true);
                // The continuation may run off the UI thread, so command requery is marshalled to
                // the dispatcher to re-enable the buttons once IsBusy clears.
                task.ContinueWith((Task t) =>
                {
                    // Cleared first, in both the failure and the success path.
                    IsBusy = false;
                    // A faulted task carries an AggregateException; a cancelled one has none and
                    // takes the success branch.
                    if (t.Exception != null)
					{
                        // Only the first inner exception's message is shown.
                        ProgressMessage = UsbhInlineCalibrationWizard.Resources.Strings.ProgrammingErrorMessage + ": " + t.Exception.InnerException.Message;
                    }
                    else
                    {
                        // Forced to 100 regardless of the last value the callback reported.
                        ProgressPercentage = 100;
                        ProgressMessage = UsbhInlineCalibrationWizard.Resources.Strings.SettingsSavedMessage;
                    }
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => System.Windows.Input.CommandManager.InvalidateRequerySuggested()));
                });		
			}
        }

        #endregion
    }
}
