/*
 * Collects the sensor's low and high output points and the scale values paired with them, and
 * writes them into the shared InlineSensorConfiguration as ratiometric mV/V. The displayed output
 * values are kept in their own fields. The unit choice, the excitation and the absolute mode
 * decide how those values are divided into the stored ratiometric values. Each change to an output
 * or scale value triggers RecalculateTargetGain. The two read commands take a live reading from
 * the device: each searches downward from gain 128, copies the chosen gain and counts into the
 * configuration, converts the counts back to a displayed value, and finally writes the device's
 * original configuration back.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Controls;
using Peldenor.UsbhInlineCalibrationWizard.Resources;
using Peldenor.UsbhInlineCalibrationWizard.Services;


namespace Peldenor.UsbhInlineCalibrationWizard.ViewModels
{
    public class OutputPageViewModel : WizardPageViewModelBase
    {
        #region Fields
        /// <summary>
        /// Units listed here switch the page into absolute mode when selected; any other unit is
        /// treated as ratiometric.
        /// </summary>
        static List<string> absoluteOutputUnits = new List<string> { "mV" };
        /// <summary>
        /// The full list is "mV" followed by "mV/V"; only the entries copied from
        /// absoluteOutputUnits count as absolute.
        /// </summary>
        static List<string> availableOutputUnitsOfMeasure = new List<string>(absoluteOutputUnits) { "mV/V" };

        /// <summary>
        /// Null when the design-time constructor is used, so the read commands need the service
        /// constructor.
        /// </summary>
        IUsbhInlineService inlineService;

        /// <summary>
        /// Displayed output values, in mV when absolute and mV/V otherwise; the stored ratiometric
        /// values are derived from them.
        /// </summary>
        double lowOutputValue;
        double highOutputValue;
        string selectedOutputUnitOfMeasure;
        bool isAbsoluteOutput;
        double excitationVolts;
        /// <summary>
        /// Starts true, so the page first shows the read-button prompt.
        /// </summary>
        bool isFieldCalibration = true;
        bool showDiagnosticInformation;

        RelayCommand readLowOutputCommand;
        RelayCommand readHighOutputCommand;
        RelayCommand toggleDiagnosticCommand;

        #endregion

        #region Initialization
        /// <summary>
        /// Design-time only: outside the designer it throws, and it leaves the service null.
        /// </summary>
        public OutputPageViewModel()
        {
            if (!IsInDesignModeStatic)
            {
                throw new InvalidOperationException("This constructor can only be called in design mode");
            }
            SensorConfiguration = new InlineSensorConfiguration();
        }

        public OutputPageViewModel(IUsbhInlineService inlineService)
        {
            this.inlineService = inlineService;
            DisplayName = UsbhInlineCalibrationWizard.Resources.Strings.EnterOutputPageTitle;
            NextButtonLabel = UsbhInlineCalibrationWizard.Resources.Strings.SaveButtonLabel;
            // Assigning through base skips the override below, so the unit selection and output
            // fields keep their defaults until a different configuration is assigned.
            base.SensorConfiguration = new InlineSensorConfiguration();
        }

        #endregion

        #region Properties
        /// <summary>
        /// One static list shared by every instance.
        /// </summary>
        public IEnumerable<string> AvailableOutputUnitsOfMeasure { get { return OutputPageViewModel.availableOutputUnitsOfMeasure; } }

        /// <summary>
        /// A new configuration always resets the page to ratiometric mV/V and loads the stored
        /// ratiometric outputs directly, so no division by excitation is needed.
        /// </summary>
        public override InlineSensorConfiguration SensorConfiguration
        {
            get { return base.SensorConfiguration; }
            set
            {
                // Equals is the static object.Equals, so a null on either side is handled and
                // reassigning an equal configuration does nothing.
                if (!Equals(base.SensorConfiguration, value))
                {
                    base.SensorConfiguration = value;

					// The fields are written directly so the setters below do not run and do not
					// rewrite the loaded ratiometric values; the null name at the end refreshes
					// every binding.
					selectedOutputUnitOfMeasure = "mV/V";
					isAbsoluteOutput = false;
                    lowOutputValue = SensorConfiguration.UserSensorLowOutputRatiometric;
                    highOutputValue = SensorConfiguration.UserSensorHighOutputRatiometric;
                    RaisePropertyChanged((string)null);
                }
            }
        }

        /// <summary>
        /// The entered value is stored as ratiometric. In absolute mode it is divided by
        /// excitation, so 10 mV at 5 V becomes 2 mV/V. Zero excitation gives infinity or NaN.
        /// </summary>
        public double LowOutputValue
        {
            get { return lowOutputValue; }
            set
            {
                // Set returns true only when the value changed, so re-entering the same number
                // leaves the configuration untouched.
                if (Set(() => LowOutputValue, ref lowOutputValue, value))
                {
                    var val = LowOutputValue;
                    if (IsAbsoluteOutput) val = LowOutputValue / ExcitationVolts;
                    SensorConfiguration.UserSensorLowOutputRatiometric = val;
                    // The target gain is recalculated after each change to an output or scale
                    // value.
                    SensorConfiguration.RecalculateTargetGain();
                    RaisePropertyChanged(() => SensorConfiguration);
                }
            }
        }

        /// <summary>
        /// Mirrors LowOutputValue for the high point, with the same division by excitation in
        /// absolute mode and the same gain recalculation.
        /// </summary>
        public double HighOutputValue
        {
            get { return highOutputValue; }
            set
            {
                if (Set(() => HighOutputValue, ref highOutputValue, value))
                {
                    var val = HighOutputValue;
                    if (IsAbsoluteOutput) val = HighOutputValue / ExcitationVolts;
                    SensorConfiguration.UserSensorHighOutputRatiometric = val;
                    SensorConfiguration.RecalculateTargetGain();
                    RaisePropertyChanged(() => SensorConfiguration);
                }
            }
        }

        /// <summary>
        /// Scale values have no backing field; they are read and written straight on the
        /// configuration.
        /// </summary>
        public double LowOutputScaleValue
        {
            get { return SensorConfiguration.UserSensorLowOutputScaleValue; }
            set
            {
                // This is an exact floating-point comparison, so any difference, however small,
                // counts as a change.
                if (SensorConfiguration.UserSensorLowOutputScaleValue != value)
                {
                    SensorConfiguration.UserSensorLowOutputScaleValue = value;
					SensorConfiguration.RecalculateTargetGain();
					RaisePropertyChanged(() => SensorConfiguration);
                }
            }
        }

        public double HighOutputScaleValue
        {
            get { return SensorConfiguration.UserSensorHighOutputScaleValue; }
            set
            {
                if (SensorConfiguration.UserSensorHighOutputScaleValue != value)
                {
                    SensorConfiguration.UserSensorHighOutputScaleValue = value;
					SensorConfiguration.RecalculateTargetGain();
					RaisePropertyChanged(() => SensorConfiguration);
                }
            }
        }

        public string SelectedOutputUnitOfMeasure
        {
            get { return selectedOutputUnitOfMeasure; }
            set
            {
                if (Set(() => SelectedOutputUnitOfMeasure, ref selectedOutputUnitOfMeasure, value))
                {
                    // "mV" gives true and "mV/V" gives false; a null selection is not in the list
                    // and also gives false.
                    IsAbsoluteOutput = absoluteOutputUnits.Contains(SelectedOutputUnitOfMeasure);
                }
            }
        }

        /// <summary>
        /// Switching the mode reinterprets the displayed numbers rather than converting them. The
        /// same 10 shown is stored as 10 mV/V, or as 10/5 = 2 at 5 V excitation.
        /// </summary>
        public bool IsAbsoluteOutput
        {
            get { return isAbsoluteOutput; }
            set
            {
                if (Set(() => IsAbsoluteOutput, ref isAbsoluteOutput, value))
                {
                    if (IsAbsoluteOutput)
                    {
                        // Both points are recomputed together, so after a mode switch the low and
                        // high points are read in the same way.
                        SensorConfiguration.UserSensorLowOutputRatiometric = LowOutputValue / ExcitationVolts;
                        SensorConfiguration.UserSensorHighOutputRatiometric = HighOutputValue / ExcitationVolts;
                    }
                    else
                    {
                        SensorConfiguration.UserSensorLowOutputRatiometric = LowOutputValue;
                        SensorConfiguration.UserSensorHighOutputRatiometric = HighOutputValue;
                    }
                    RaisePropertyChanged(() => SensorConfiguration);
                }
            }
        }

        /// <summary>
        /// A changed excitation recomputes the stored ratiometric values only in absolute mode,
        /// since mV/V values do not depend on it.
        /// </summary>
        public double ExcitationVolts
        {
            get { return excitationVolts; }
            set
            {
                // The && short-circuits after Set, so the new value is always stored, but the
                // ratiometric values change only when it differed and the page is in absolute
                // mode.
                if (Set(() => ExcitationVolts, ref excitationVolts, value) &&
					IsAbsoluteOutput)
				{
            		SensorConfiguration.UserSensorLowOutputRatiometric = LowOutputValue / ExcitationVolts;
					SensorConfiguration.UserSensorHighOutputRatiometric = HighOutputValue / ExcitationVolts;
					RaisePropertyChanged(() => SensorConfiguration);
                }
            }
        }

        /// <summary>
        /// Field calibration forces mV/V, because readings from the device are converted to
        /// ratiometric.
        /// </summary>
        public bool IsFieldCalibration
        {
            get { return isFieldCalibration; }
            set
            {
                if (Set(() => IsFieldCalibration, ref isFieldCalibration, value))
                {
                    // IsDataFromDatasheet and Prompt derive from this flag and have no fields of
                    // their own, so they are notified here.
                    RaisePropertyChanged(() => IsDataFromDatasheet);
                    RaisePropertyChanged(() => Prompt);
					if (IsFieldCalibration)
					{
						// This goes through the unit setter, which, when the unit actually
						// changes, clears IsAbsoluteOutput and stores the displayed values
						// unchanged as mV/V; switching to datasheet entry leaves the unit as it
						// was.
						SelectedOutputUnitOfMeasure = "mV/V";
					}
                }
            }
        }

        public bool IsDataFromDatasheet
        {
            get { return !isFieldCalibration; }
            // The setter is routed through IsFieldCalibration so that both flags raise their
            // notifications.
            set { IsFieldCalibration = !value; }
        }

        public string Prompt
        {
            get { return IsFieldCalibration ? UsbhInlineCalibrationWizard.Resources.Strings.PressReadButtonPrompt : UsbhInlineCalibrationWizard.Resources.Strings.EnterOutputPrompt; }
        }

        public bool ShowDiagnosticInformation
        {
            get { return showDiagnosticInformation; }
            set { Set(() => ShowDiagnosticInformation, ref showDiagnosticInformation, value); }
        }

        public RelayCommand ReadLowOutputCommand
        {
            get
            {
                // The command is created once on first access; its CanExecute returns false while
                // IsBusy is set.
                return readLowOutputCommand ?? (readLowOutputCommand =
                        new RelayCommand(ExecuteReadLowOutputCommand, () => !IsBusy));
            }
        }

        public RelayCommand ReadHighOutputCommand
        {
            get
            {
                return readHighOutputCommand ?? (readHighOutputCommand =
                        new RelayCommand(ExecuteReadHighOutputCommand, () => !IsBusy));
            }
        }

        public RelayCommand ToggleDiagnosticCommand
        {
            // There is no CanExecute, so the toggle stays available while a read is running.
            get { return toggleDiagnosticCommand ?? (toggleDiagnosticCommand = new RelayCommand(() => ShowDiagnosticInformation = !ShowDiagnosticInformation)); }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Requires at least one output count; outputs typed from the datasheet are stored as
        /// counts too, so they make the page valid as a reading does.
        /// </summary>
        public override bool IsValid()
        {
            // Either count being nonzero is enough; a null configuration is never valid.
            return SensorConfiguration != null && (SensorConfiguration.UserSensorLowOutputCounts != 0 || SensorConfiguration.UserSensorHighOutputCounts != 0);
        }

        /// <summary>
        /// Reads the live low output. It starts at gain 128 and halves the gain until the estimated
        /// full-scale count drops below 40% of the 24-bit range (0xFFFFFF * 0.4 = 6710886) or the
        /// gain reaches 1. The chosen gain and counts are copied back.
        /// </summary>
        void ExecuteReadLowOutputCommand()
        {
			var userPgaThreshold = (int)Math.Round(0xFFFFFF * 0.4, 0);
			InlineSensorConfiguration originalConfiguration = null;
			try
            {
                IsBusy = true;
                // The high ratiometric value is captured before any gain change, because the
                // estimate needs a high point that does not depend on gain.
                var highRatiometric = SensorConfiguration.ConvertCountsToRatiometric(SensorConfiguration.UserSensorHighOutputCounts);
                // This is read from the device before any gain is written, so it holds the state
                // that the finally block restores.
                originalConfiguration = inlineService.ReadInlineSensorConfiguration(SelectedInlineSensor);
                // The search works on a copy, so originalConfiguration stays unchanged for the
                // restore.
                var testConfiguration = originalConfiguration.Copy();
				testConfiguration.GainApplied = 128;
				// The page's scale values go into the copy so that the estimate is made against
				// the user's scale.
				testConfiguration.UserSensorLowOutputScaleValue = SensorConfiguration.UserSensorLowOutputScaleValue;
				testConfiguration.UserSensorHighOutputScaleValue = SensorConfiguration.UserSensorHighOutputScaleValue;
				// The device is set to gain 128 before the first read, so the first counts are
				// taken at the highest gain.
				inlineService.WriteGainApplied(SelectedInlineSensor, testConfiguration.GainApplied);
				testConfiguration.UserSensorLowOutputCounts = inlineService.ReadCounts(SelectedInlineSensor);
                testConfiguration.UserSensorHighOutputRatiometric = highRatiometric;
                // Gain goes 128, 64, 32, 16, 8, 4, 2, 1, so there are at most seven halvings and
                // eight reads; the loop also ends as soon as the estimate falls below the
                // threshold.
                while (testConfiguration.EstimateCountsFromScale(SensorConfiguration.UserSensorHighScale) >= userPgaThreshold && testConfiguration.GainApplied > 1)
                {
					testConfiguration.GainApplied /= 2;
					inlineService.WriteGainApplied(SelectedInlineSensor, testConfiguration.GainApplied);
					testConfiguration.UserSensorLowOutputCounts = inlineService.ReadCounts(SelectedInlineSensor);
					// The high point is reassigned after each read, so the estimate uses the
					// counts read at the new gain.
					testConfiguration.UserSensorHighOutputRatiometric = highRatiometric;
                }
                // Only the gain and the two counts come from the test copy; the page's scale
                // values are not touched.
                SensorConfiguration.GainApplied = testConfiguration.GainApplied;
                SensorConfiguration.UserSensorLowOutputCounts = testConfiguration.UserSensorLowOutputCounts;
                SensorConfiguration.UserSensorHighOutputCounts = testConfiguration.UserSensorHighOutputCounts;
                var ratiometric = SensorConfiguration.ConvertCountsToRatiometric(SensorConfiguration.UserSensorLowOutputCounts);
                if (IsAbsoluteOutput)
                {
                    // The backing field is written so the LowOutputValue setter does not run and
                    // recompute the ratiometric value; for example, 2 mV/V at 5 V excitation shows
                    // as 10 mV.
                    lowOutputValue = ratiometric * ExcitationVolts;
                }
                else
                {
                    lowOutputValue = ratiometric;
                }

                // Raised by hand because the setter was bypassed.
                RaisePropertyChanged(() => LowOutputValue);
				RaisePropertyChanged(() => SensorConfiguration);
            }
            catch (UnauthorizedAccessException) 
            {
                // Only UnauthorizedAccessException is caught here; any other exception leaves the
                // method after the finally block has restored the device and cleared IsBusy.
                MessageBox.Show(UsbhInlineCalibrationWizard.Resources.Strings.ReadingOutputAccessErrorMessage, UsbhInlineCalibrationWizard.Resources.Strings.ReadingOutputAccessErrorPopupTitle, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            finally
            {
                // The device's original configuration is always written back, including the gain,
                // because the gain search changes the device. A failure in this restore is shown,
                // and IsBusy is still cleared.
                try
                {
					// Null when the read of the original configuration threw, in which case there
					// is nothing to restore.
					if (originalConfiguration != null)
					{
						// Wait blocks the caller until the write completes, and a failure surfaces
						// as an AggregateException, which is why the base exception's message is
						// shown.
						inlineService.WriteInlineSensorConfiguration(SelectedInlineSensor, originalConfiguration, null, false).Wait();
					}
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UsbhInlineCalibrationWizard.Resources.Strings.ProgrammingErrorMessage + ": " + ex.GetBaseException().Message, UsbhInlineCalibrationWizard.Resources.Strings.ReadingOutputAccessErrorPopupTitle, MessageBoxButton.OK, MessageBoxImage.Stop);
                }
                IsBusy = false;
            }
        }

        /// <summary>
        /// Mirror of the low read. The low ratiometric value is held fixed while the gain search
        /// reads the high counts.
        /// </summary>
        void ExecuteReadHighOutputCommand()
        {
			var userPgaThreshold = (int)Math.Round(0xFFFFFF * 0.4, 0);
            InlineSensorConfiguration originalConfiguration = null;
            try
            {
                IsBusy = true;
                // Unlike the low read, the fixed point is taken from the stored ratiometric
                // property rather than converted from counts.
                var lowRatiometric = SensorConfiguration.UserSensorLowOutputRatiometric;
                // As in the low read, this is the state restored in the finally block.
                originalConfiguration = inlineService.ReadInlineSensorConfiguration(SelectedInlineSensor);
                var testConfiguration = originalConfiguration.Copy();
                testConfiguration.GainApplied = 128;
                testConfiguration.UserSensorLowOutputScaleValue = SensorConfiguration.UserSensorLowOutputScaleValue;
                testConfiguration.UserSensorHighOutputScaleValue = SensorConfiguration.UserSensorHighOutputScaleValue;
                inlineService.WriteGainApplied(SelectedInlineSensor, testConfiguration.GainApplied);
                // The low point is set before the high counts are read into the copy, and again
                // after each gain change.
                testConfiguration.UserSensorLowOutputRatiometric = lowRatiometric;
                testConfiguration.UserSensorHighOutputCounts = inlineService.ReadCounts(SelectedInlineSensor);
                // Same stopping rule as the low read, with at most seven halvings from 128 down to
                // 1.
                while (testConfiguration.EstimateCountsFromScale(SensorConfiguration.UserSensorHighScale) >= userPgaThreshold && testConfiguration.GainApplied > 1)
                {
                    testConfiguration.GainApplied /= 2;
                    inlineService.WriteGainApplied(SelectedInlineSensor, testConfiguration.GainApplied);
                    testConfiguration.UserSensorLowOutputRatiometric = lowRatiometric;
                    testConfiguration.UserSensorHighOutputCounts = inlineService.ReadCounts(SelectedInlineSensor);
                }
                // All three values are copied back from the test configuration, as in the low
                // read.
                SensorConfiguration.GainApplied = testConfiguration.GainApplied;
                SensorConfiguration.UserSensorLowOutputCounts = testConfiguration.UserSensorLowOutputCounts;
                SensorConfiguration.UserSensorHighOutputCounts = testConfiguration.UserSensorHighOutputCounts;
                var ratiometric = SensorConfiguration.ConvertCountsToRatiometric(SensorConfiguration.UserSensorHighOutputCounts);
                if (IsAbsoluteOutput)
                {
                    // The backing field is set so the HighOutputValue setter does not recompute
                    // the stored ratiometric value.
                    highOutputValue = ratiometric * ExcitationVolts;
                }
                else
                {
                    highOutputValue = ratiometric;
                }

                RaisePropertyChanged(() => HighOutputValue);
                RaisePropertyChanged(() => SensorConfiguration);
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(UsbhInlineCalibrationWizard.Resources.Strings.ReadingOutputAccessErrorMessage, UsbhInlineCalibrationWizard.Resources.Strings.ReadingOutputAccessErrorPopupTitle, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            finally
            {
                try
                {
                    // Same restore as the low read.
                    if (originalConfiguration != null)
                    {
                        inlineService.WriteInlineSensorConfiguration(SelectedInlineSensor, originalConfiguration, null, false).Wait();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UsbhInlineCalibrationWizard.Resources.Strings.ProgrammingErrorMessage + ": " + ex.GetBaseException().Message, UsbhInlineCalibrationWizard.Resources.Strings.ReadingOutputAccessErrorPopupTitle, MessageBoxButton.OK, MessageBoxImage.Stop);
                }
                IsBusy = false;
            }
        }
        #endregion
    }
}
