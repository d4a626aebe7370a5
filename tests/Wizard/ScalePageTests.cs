using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peldenor.UsbhInlineCalibrationWizard;
using Peldenor.UsbhInlineCalibrationWizard.Services;
using Peldenor.UsbhInlineCalibrationWizard.ViewModels;
using Xunit;

namespace Peldenor.Tests.Wizard
{
    public class ScalePageTests
    {
        // The constructor only sets the page title and asks MvvmLight whether a designer runs,
        // which needs WPF (not on Linux), so the page is made without running it.
        static ScalePageViewModel NewPage()
        {
            return (ScalePageViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ScalePageViewModel));
        }

        public static IEnumerable<object[]> PressureChoices()
        {
            var page = NewPage();
            return from u in page.AvailableUnitsOfMeasure.TakeWhile(u => u.DisplayName != "Load").Where(u => !u.IsHeader)
                   from r in page.AvailablePressureReferences
                   select new object[] { u.DisplayName, r.Key };
        }

        // Every pressure unit and reference picked on the page must give a unit the service can program.
        [Theory]
        [MemberData(nameof(PressureChoices))]
        public void PickedPressureUnitIsOneTheSensorKnows(string unit, string reference)
        {
            var page = NewPage();
            page.SensorConfiguration = new InlineSensorConfiguration();
            page.SelectedUnitOfMeasure = unit;
            page.SelectedPressureReference = reference;

            var stored = page.SensorConfiguration.UserSensorScaleUnitOfMeasure;
            Assert.Contains(UsbhUnit.SupportedUnits, u => string.Equals(u.Name, stored, StringComparison.InvariantCultureIgnoreCase));
        }

        public static IEnumerable<object[]> SensorUnits()
        {
            return UsbhUnit.SupportedUnits.Select(u => new object[] { u.Name });
        }

        // A unit read from the sensor is shown as a selection and stays the same unit, so
        // programming without changes writes it back unchanged.
        [Theory]
        [MemberData(nameof(SensorUnits))]
        public void UnitReadFromSensorIsKept(string sensorUnit)
        {
            var page = NewPage();
            page.SensorConfiguration = new InlineSensorConfiguration { UserSensorScaleUnitOfMeasure = sensorUnit };

            Assert.NotNull(page.SelectedUnitOfMeasure);
            Assert.Equal(sensorUnit, page.SensorConfiguration.UserSensorScaleUnitOfMeasure, StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
