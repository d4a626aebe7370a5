/*
 * Lets the wizard user pick the scale's unit of measure and, for pressure units, a pressure
 * reference, and keeps both in step with the sensor configuration's stored unit string. Assigning
 * a configuration parses its stored string into the two selections, and changing either selection
 * rebuilds the string through UpdateConfigurationUnits. The unit list is built once from three
 * static groups, each led by a header row, and is shared by every instance. IsValid gates the page
 * on a nonzero scale span, a non-blank unit string and, for pressure, a chosen reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using Peldenor.UsbhInlineCalibrationWizard.Resources;
using Peldenor.UsbhInlineCalibrationWizard.Services;

namespace Peldenor.UsbhInlineCalibrationWizard.ViewModels
{
    public class ScalePageViewModel : WizardPageViewModelBase
    {
        #region Fields
        string selectedUnitOfMeasure;
        string selectedPressureReference;
        bool isPressureUnit;

        /// <summary>
        /// Each group's first entry is a header caption, not a selectable unit; the flat list below
        /// and the lookup in the configuration setter both use IsHeader to tell them apart.
        /// </summary>
        static List<ScaleUnitViewModel> pressureUnits = new List<ScaleUnitViewModel> {
                                                              new ScaleUnitViewModel("Pressure", true),
                                                              new ScaleUnitViewModel("psi"),new ScaleUnitViewModel("in-H2O"),new ScaleUnitViewModel("in-Hg"),new ScaleUnitViewModel("hPa"),new ScaleUnitViewModel("bar"),new ScaleUnitViewModel("mbar"),new ScaleUnitViewModel("Torr"),new ScaleUnitViewModel("ft-H2O"),new ScaleUnitViewModel("kPa"),new ScaleUnitViewModel("mmHg")
                                                              };
        static List<ScaleUnitViewModel> loadUnits = new List<ScaleUnitViewModel> {
                                                              new ScaleUnitViewModel("Load", true),
                                                              new ScaleUnitViewModel("lb"),new ScaleUnitViewModel("oz"),new ScaleUnitViewModel("N"),new ScaleUnitViewModel("kN"),new ScaleUnitViewModel("g"),new ScaleUnitViewModel("kg"),new ScaleUnitViewModel("MT")
                                                              };
        static List<ScaleUnitViewModel> torqueUnits = new List<ScaleUnitViewModel> {
                                                              new ScaleUnitViewModel("Torque", true),
                                                              new ScaleUnitViewModel("in-lb"),new ScaleUnitViewModel("in-oz"),new ScaleUnitViewModel("N-m")
                                                              };
        /// <summary>
        /// Within each group, ordering by !IsHeader puts the header (false) first, then the units
        /// alphabetically by name; groups keep pressure, load, torque order, so the list reads as
        /// three captioned sections.
        /// </summary>
        static List<ScaleUnitViewModel> availableUnitsOfMeasure = new List<ScaleUnitViewModel>(
                                                            pressureUnits.OrderBy(p=> !p.IsHeader).ThenBy(p=> p.DisplayName).Concat(
                                                            loadUnits.OrderBy(p => !p.IsHeader).ThenBy(p => p.DisplayName)).Concat(
                                                            torqueUnits.OrderBy(p => !p.IsHeader).ThenBy(p => p.DisplayName)));

        /// <summary>
        /// Keys are the single letters written after the unit in the stored string, as in "psi A";
        /// values are the localized names shown to the user.
        /// </summary>
        static Dictionary<string, string> availablePressureReferences = new Dictionary<string, string>{
                                                              {"A", UsbhInlineCalibrationWizard.Resources.Strings.PressureAbsolute},{"D", UsbhInlineCalibrationWizard.Resources.Strings.PressureDifferential},{"G", UsbhInlineCalibrationWizard.Resources.Strings.PressureGauge},{"V", UsbhInlineCalibrationWizard.Resources.Strings.PressureVacuum}
                                                              };
        #endregion

        #region Initialization
        public ScalePageViewModel()
        {
            DisplayName = UsbhInlineCalibrationWizard.Resources.Strings.EnterScalePageTitle;
            // In the designer no configuration is injected, so one is created to give bindings a
            // non-null object.
            if (IsInDesignModeStatic)
            {
                SensorConfiguration = new InlineSensorConfiguration();
            }
        }
        #endregion

        #region Properties
        public override InlineSensorConfiguration SensorConfiguration
        {
            get { return base.SensorConfiguration; }
            set
            {
                // Reassigning the same configuration does nothing, so selections are re-derived
                // only when a different object arrives.
                if (!Equals(base.SensorConfiguration, value))
                {
                    base.SensorConfiguration = value;

                    var uom = SensorConfiguration == null ? null : SensorConfiguration.UserSensorScaleUnitOfMeasure;
                    if (!string.IsNullOrWhiteSpace(uom))
                    {
                        // The unit is the part before the space, so a stored "psi G" resolves to
                        // "psi" and "N-m" stays "N-m"; "mb" is how mbar is stored.
                        var parts = uom.Split(' ');
                        var unit = parts[0].Equals("mb", StringComparison.InvariantCultureIgnoreCase) ? "mbar" : parts[0];
                        // Headers are skipped so a stored "Pressure" cannot select a caption row;
                        // an unknown unit leaves both selections as they were.
                        var index = availableUnitsOfMeasure.FindIndex(u => !u.IsHeader && unit.Equals(u.DisplayName, StringComparison.InvariantCultureIgnoreCase));
                        if (index >= 0)
                        {
                            // Setting the unit first rewrites the stored string with the current
                            // reference, and the reference assignment that follows rewrites it
                            // again when it differs. Example: stored "mb A" gives unit "mbar" and
                            // reference "A", rebuilt as "mb A".
                            SelectedUnitOfMeasure = availableUnitsOfMeasure[index].DisplayName;
                            // The reference is the letter after the space; a gauge in-H2O is
                            // stored with none.
                            SelectedPressureReference = IsPressureUnit ? (parts.Length > 1 ? parts[1] : "G") : string.Empty;
                        }
                    }

                    // A null name tells bindings that every property may have changed, so the
                    // whole page refreshes.
                    RaisePropertyChanged((string)null);
                }
            }
        }

        /// <summary>
        /// Both lists are static, so every instance hands out the same objects.
        /// </summary>
        public IEnumerable<ScaleUnitViewModel> AvailableUnitsOfMeasure { get { return ScalePageViewModel.availableUnitsOfMeasure; } }
        public IEnumerable<KeyValuePair<string, string>> AvailablePressureReferences { get { return ScalePageViewModel.availablePressureReferences; } }

        public string SelectedUnitOfMeasure
        {
            get { return selectedUnitOfMeasure; }
            set
            {
                // Set returns true only when the value actually changed, so the pressure flag and
                // the stored string are recomputed only then.
                if (Set(() => SelectedUnitOfMeasure, ref selectedUnitOfMeasure, value))
                {
                    // Comparison is case-sensitive and exact; loading sets the listed name.
                    IsPressureUnit = pressureUnits.Any(p => p.DisplayName.Equals(value));
                    UpdateConfigurationUnits();
                }
            }
        }

        public string SelectedPressureReference
        {
            get { return selectedPressureReference; }
            set
            {
                if (Set(() => SelectedPressureReference, ref selectedPressureReference, value))
                {
                    UpdateConfigurationUnits();
                }
            }
        }

        public bool IsPressureUnit
        {
            get { return isPressureUnit; }
            set { Set(() => IsPressureUnit, ref isPressureUnit, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Example: low 0 and high 0 fails on the span; "psi" with no reference fails because
        /// UpdateConfigurationUnits stored null.
        /// </summary>
        public override bool IsValid()
        {
            return SensorConfiguration != null &&
                    SensorConfiguration.UserSensorLowScale != SensorConfiguration.UserSensorHighScale &&
                    !string.IsNullOrWhiteSpace(SensorConfiguration.UserSensorScaleUnitOfMeasure) &&
                    (!IsPressureUnit || !string.IsNullOrWhiteSpace(SelectedPressureReference));
        }

        /// <summary>
        /// Builds the stored string from the two selections: "mbar" with "D" gives "mb D", "psi"
        /// with "A" gives "psi A", and a non-pressure unit such as "kN" is stored alone, ignoring
        /// any reference.
        /// </summary>
        void UpdateConfigurationUnits()
        {
            if (IsPressureUnit)
            {
                if (!string.IsNullOrWhiteSpace(SelectedPressureReference))
                {
                    // A gauge in-H2O is stored as "in-H2O" alone; the sensor has no "in-H2O G".
                    if (SelectedUnitOfMeasure == "in-H2O" && SelectedPressureReference == "G")
                    {
                        SensorConfiguration.UserSensorScaleUnitOfMeasure = SelectedUnitOfMeasure;
                    }
                    else if (SelectedUnitOfMeasure == "mbar")
                    {
                        SensorConfiguration.UserSensorScaleUnitOfMeasure = "mb " + SelectedPressureReference;
                    }
                    else
                    {
                        SensorConfiguration.UserSensorScaleUnitOfMeasure = SelectedUnitOfMeasure + " " + SelectedPressureReference;
                    }
                }
                else
                {
					// A pressure unit without a reference clears the string, which keeps IsValid
					// false until a reference is chosen.
					SensorConfiguration.UserSensorScaleUnitOfMeasure = null;
                }
            }
            else
            {
                SensorConfiguration.UserSensorScaleUnitOfMeasure = SelectedUnitOfMeasure;
            }
        }

        #endregion
    }

    /// <summary>
    /// One row of the unit picker, immutable, with IsHeader marking the group caption rows.
    /// </summary>
    public class ScaleUnitViewModel
    {
        private readonly string displayName;
        private readonly bool isHeader;

        public ScaleUnitViewModel(string displayName, bool isHeader = false)
        {
            this.displayName = displayName;
            this.isHeader = isHeader;
        }

        public string DisplayName { get { return displayName; } }
        public bool IsHeader { get { return isHeader; } }
    }
}
