/*
 * First wizard page. It finds attached sensors on a worker task, both at construction and through
 * DetectSensorsCommand, then chooses a default sensor and reads that sensor's configuration in the
 * background into SensorConfiguration. Every background task sets the shared IsBusy flag from the
 * base class and asks the UI thread to requery commands, so detection is blocked while any
 * detection or read is running. Continuations drop any result whose sensor is no longer the
 * selected one, and the page counts as valid only while a sensor is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Peldenor.UsbhInlineCalibrationWizard.Resources;
using Peldenor.UsbhInlineCalibrationWizard.Services;
using Peldenor.UsbhInlineCalibrationWizard.Views;

namespace Peldenor.UsbhInlineCalibrationWizard.ViewModels
{
    using System.Linq.Expressions;



    /// <summary>
    /// Welcome Page View model.
    /// </summary>
    public class WelcomePageViewModel : WizardPageViewModelBase
    {
        #region Fields

        /// <summary>
        /// Supplied through the constructor and called from worker threads.
        /// </summary>
        private IUsbhInlineService inlineService;

        /// <summary>
        /// Stays null until the first detection finishes; WelcomeMessage treats null (not yet
        /// detected) differently from an empty list.
        /// </summary>
        private List<DetectedSensorInfo> detectedInlineSensors;

        private RelayCommand detectSensorsCommand;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize a new instance of the WelcomeWizardViewModel
        /// </summary>
        public WelcomePageViewModel(IUsbhInlineService inlineService)
        {
            DisplayName = Strings.WelcomePageTitle;

            this.inlineService = inlineService;

            // Detection runs on the thread pool, so the constructor returns before any sensors are
            // known.
            ExecuteDetectSensorsCommand();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets Welcome Message for the top section of the page.
        /// </summary>
        public string WelcomeMessage
        {
            get
            {
                // Before detection has finished, only the selection prompt is shown.
                if (DetectedInlineSensors == null)
                    return Strings.SelectSensorPrompt;

                var msg = Strings.SensorsDetectedFormat;
                var prompt = Strings.SelectSensorPrompt;

                // The count is the single format argument; for example, 0 sensors selects the
                // no-sensors text followed on a new line by the attach prompt, while 3 sensors
                // keeps the plural text and the select prompt.
                if (DetectedInlineSensors.Count == 1)
                    msg = Strings.OneSensorDetectedFormat;
                else if (DetectedInlineSensors.Count == 0)
                {
                    msg = Strings.NoSensorsDetectedFormat;
                    prompt = Strings.AttachSensorPrompt;
                }

                return string.Format(
                    msg + Environment.NewLine + prompt,
                    DetectedInlineSensors.Count);
            }
        }

        /// <summary>
        /// Gets the List of Inline sensors that were detected
        /// </summary>
        public List<DetectedSensorInfo> DetectedInlineSensors
        {
            get { return detectedInlineSensors; }
            set
            {
                // Set returns true only when the list reference changes, so assigning the same
                // list again neither raises events nor reselects a sensor.
                if (Set(() => DetectedInlineSensors, ref detectedInlineSensors, value))
                {
                    RaisePropertyChanged(() => WelcomeMessage);

                    if (DetectedInlineSensors != null)
                    {
                        // Select the sensor named on the command line, or the first one by default. 
                        DetectedSensorInfo sensor = null;

                        // Element 0 is the program path, so element 1 is treated as a serial
                        // number; if no sensor matches it, sensor stays null and the selection is
                        // cleared.
                        if (Environment.GetCommandLineArgs().Length > 1)
                        {
                            sensor = DetectedInlineSensors.FirstOrDefault(
                                s =>
                                s.SerialNumber ==
                                Environment.GetCommandLineArgs()[1]);
                        }
                        else
                        {
                            sensor = DetectedInlineSensors.FirstOrDefault();
                        }

                        // Assigning the base property skips the override's setter, so no second
                        // read starts and no error dialog appears. This setter runs on the
                        // detection worker thread, so the continuation below has no UI scheduler.
                        base.SelectedInlineSensor = sensor;

                        // If we have a sensor.
                        if (SelectedInlineSensor != null)
                        {
                            // Read the configuration and store it in SensorConfiguration
                            ReadSelectedSensorConfiguration().ContinueWith(tt =>
                                {
                                    // A read that ends after another sensor was chosen is dropped.
                                    if (!Equals(SelectedInlineSensor, sensor))
                                        return;
                                    // Unlike a user selection, a failed read here clears the
                                    // selection silently and leaves SensorConfiguration unchanged.
                                    if (tt.Exception != null)
                                    {
                                        base.SelectedInlineSensor = null;
                                        return;
                                    }
                                    SensorConfiguration = tt.Result;
                                });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected inline sensor information
        /// </summary>
        public override
            DetectedSensorInfo
            SelectedInlineSensor
        {
            get
            {
                return base.SelectedInlineSensor;
            }
            set
            {
                // Choosing the sensor that is already selected does not read its configuration
                // again.
                if (!Equals(base.SelectedInlineSensor, value))
                {
                    base.SelectedInlineSensor = value;

                    if (SelectedInlineSensor != null)
                    {
                        // Read the configuration of the new sensor on the UI thread's context
                        ReadSelectedSensorConfiguration().ContinueWith(tt =>
                            {
                                // A read that ends after another sensor was chosen is dropped.
                                if (!Equals(SelectedInlineSensor, value))
                                    return;
                                // tt.Exception is an AggregateException, so the message comes from
                                // the service's exception inside it.
                                if (tt.Exception != null)
                                {
                                    MessageBox.Show(
                                        Application.Current.MainWindow,
                                        Strings.ReadingSetupErrorMessage + ":" + Environment.NewLine +
                                        tt.Exception.InnerException.Message,
                                        Strings.ReadingSetupErrorMessageTitle,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error,
                                        MessageBoxResult.OK);
                                    // This goes through this setter again; the value now differs,
                                    // so the else branch also clears SensorConfiguration.
                                    SelectedInlineSensor = null;
                                    SensorConfiguration = null;
                                    return;
                                }
                                SensorConfiguration = tt.Result;
                            },
                            TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    else
                    {
                        SensorConfiguration = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the Refresh Sensors command.
        /// </summary>
        public RelayCommand DetectSensorsCommand
        {
            get
            {
                // Created on first use; WPF asks CanExecute again whenever the tasks below raise
                // InvalidateRequerySuggested on the dispatcher.
                return
                    detectSensorsCommand
                    ?? (detectSensorsCommand = new RelayCommand(
                                                   ExecuteDetectSensorsCommand,
                                                   CanExecuteDetectSensorsCommand));
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Return weather the page is valid and the wizard can continue
        /// </summary>
        /// <returns>True if it is </returns>
        public override bool IsValid()
        {
            // Also true while a read is still pending, when SensorConfiguration may not be set
            // yet.
            return (SelectedInlineSensor != null);
        }

        /// <summary>
        /// Check if the DetectSensors command can be executed.
        /// </summary>
        /// <returns></returns>
        private bool CanExecuteDetectSensorsCommand()
        {
            // IsBusy covers both detection and configuration reads, so a refresh cannot start
            // while a read is running.
            return !IsBusy;
        }

        /// <summary>
        /// Executes DetectSensors Command 
        /// </summary>
        private void ExecuteDetectSensorsCommand()
        {
            // Checked again inside the task, because IsBusy can change before the worker starts.
            if (CanExecuteDetectSensorsCommand())
            {
                DetectInlineSensorTask();
            }
        }

        #region Detecting Sensors

        private Task DetectInlineSensorTask()
        {
            // The task is started but not awaited; if DetectSensors throws, DetectedInlineSensors
            // keeps its old value.
            return Task.Factory.StartNew(() =>
            {
                if (CanExecuteDetectSensorsCommand())
                {
                    IsBusy = true;
                    // InvalidateRequerySuggested is raised through the dispatcher so that command
                    // states are refreshed on the UI thread.
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => CommandManager.InvalidateRequerySuggested()));
                    try
                    {
                        // ToList runs the service's enumeration on this worker thread, and the
                        // DetectedInlineSensors setter then runs here too.
                        DetectedInlineSensors = inlineService.DetectSensors().ToList();
                    }
                    finally
                    {
                        // The finally block clears IsBusy even when detection throws, so the
                        // refresh command does not stay disabled.
                        IsBusy = false;
                        Application.Current.Dispatcher.BeginInvoke(
                            new Action(() => CommandManager.InvalidateRequerySuggested()));
                    }
                }
            });
        }

        #endregion

        #region Reading Configuration

        /// <summary>
        /// Faults from the service are returned through the task's Exception for the callers'
        /// continuations to handle.
        /// </summary>
        private Task<InlineSensorConfiguration>
            ReadSelectedSensorConfiguration()
        {
            // Taken now, so the task reads the sensor selected when the read was asked for.
            var sensor = SelectedInlineSensor;
            return Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => CommandManager.InvalidateRequerySuggested()));
                try
                {
                    // Uses the sensor captured before StartNew, not the property, so a later
                    // change of selection cannot redirect this read.
                    return inlineService.ReadInlineSensorConfiguration(sensor);
                }
                finally
                {
                    // Cleared in finally, so a failed read does not leave the page busy.
                    IsBusy = false;
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => CommandManager.InvalidateRequerySuggested()));
                }
            });
        }

        #endregion



        #endregion
    } // end of class
} // end of namespace
