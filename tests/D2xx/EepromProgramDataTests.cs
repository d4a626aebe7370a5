/*
 * Checks that an FT232R EEPROM settings object survives conversion to the native program-data
 * structure and back, for both driver types, and that MaxPower refuses values over 500.
 */
using System;
using Peldenor.IO.D2xx;
using Xunit;

namespace Peldenor.Tests.D2xx
{
    public class EepromProgramDataTests
    {
        // WriteEeprom on an old library sends GetProgramData().ProgramData to FT_EE_Program;
        // ReadEeprom builds FT232REeprom from what FT_EE_Read gives back.
        [Theory]
        [InlineData(FtdiDriverType.D2XX)]
        [InlineData(FtdiDriverType.Vcp)]
        public void ProgramDataRoundTripKeepsEverySetting(FtdiDriverType driverType)
        {
            var eeprom = new FT232REeprom
            {
                VendorId = 0x0403, ProductId = 0x6001, SerialNumberEnabled = true, MaxPower = 500,
                IsSelfPowered = true, RemoteWakeupEnabled = true, PullDownEnabled = true,
                Manufacturer = "Maker", ManufacturerId = "MK", Description = "USB sensor", SerialNumber = "S123",
                IsHighCurrent = true, UseExternalOscillator = true, InvertClearToSend = true,
                InvertCarrierDetect = true, InvertDataSetReady = true, InvertDataTerminalReady = true,
                InvertRingIndicator = true, InvertRequestToSend = true, InvertReceivedData = true,
                InvertTransmittedData = true, Cbus0MuxControl = FT232RCBusOption.TxLed,
                Cbus1MuxControl = FT232RCBusOption.RxLed, Cbus2MuxControl = FT232RCBusOption.PowerOn,
                Cbus3MuxControl = FT232RCBusOption.TxDataEnable, Cbus4MuxControl = FT232RCBusOption.TxLed,
                DriverType = driverType,
            };

            // The test fixes signature2 and version on the native structure so that any change to
            // these header fields shows up here.
            var native = eeprom.GetProgramData().ProgramData;
            Assert.Equal(0xFFFFFFFFu, native.signature2);
            Assert.Equal(2u, native.version);

            var back = new FT232REeprom(native);
            // Reflection compares every public property, so a property that is added without a
            // mapping in either direction fails this test, and the failure names that property.
            foreach (var property in typeof(FT232REeprom).GetProperties())
            {
                // The static Equals(object, object) compares the boxed values, so enums and
                // numbers are compared by value and strings by content.
                Assert.True(Equals(property.GetValue(eeprom), property.GetValue(back)), property.Name);
            }
        }

        [Fact]
        public void MaxPowerAbove500IsRejected()
        {
            var eeprom = new FT232REeprom { MaxPower = 500 };
            // 500 is accepted and 501 throws, so the upper limit is inclusive.
            Assert.Throws<ArgumentException>(() => eeprom.MaxPower = 501);
        }
    }
}
