/*
 * Exercises the high-speed and inline drivers over their binary packet protocol. It covers the
 * handshake on Initialize, text readings, streaming of 3B packets and single full-precision B
 * packets. Each test gets an initialized driver from SensorDevices.Open and disposes it when its
 * using block ends. The streaming test relies on a fixed order: start, a rejected text reading, a
 * wait for five values, stop, then an accepted text reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldenor.Cake.Measures;
using Peldenor.Cake.Sensors;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Sensors
{
    public class HighSpeedSensorTests
    {
        [Theory]
        [InlineData("HSPX2", 12.345, EngineeringUnit.Psi, "PX2-0001")]
        [InlineData("HSPX3", 3.25, EngineeringUnit.Bar, "PX3-0001")]
        [InlineData("HSLC1", 25.5, EngineeringUnit.Pound, "LC1-0001")]
        [InlineData("HTLC1", 2.5, EngineeringUnit.MetricTonne, "LC1-0002")]
        [InlineData("HSINF", 20.25, EngineeringUnit.Pound, "INF-0001")]
        [InlineData("HSIN1", 8.5, EngineeringUnit.Kilogram, "IN1-0001")]
        [InlineData("HSIN2", 101.5, EngineeringUnit.Kilopascal, "IN2-0001")]
        public void Initialize_HandshakesAndGetMeasurementGivesTheReading(string serial, double value, EngineeringUnit unit, string firmwareSerial)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                // SerialNumber is reached through dynamic because IUsbSensor does not declare it.
                // It is the firmware's own serial, distinct from the USB serial used to find the
                // device.
                Assert.Equal(firmwareSerial, ((dynamic)sensor).SerialNumber);
                var m = sensor.GetMeasurement();
                Assert.Equal(value, m.Value);
                Assert.Equal(unit, m.UnitOfMeasure);
            }
        }

        // The devices stream AA 3B 00 00 AA AA 41 (21.25, its AA byte doubled) after PC until PS.
        [Theory]
        [InlineData("HSPX2", EngineeringUnit.Psi)]
        [InlineData("HSPX3", EngineeringUnit.Bar)]
        [InlineData("HSLC1", EngineeringUnit.Pound)]
        [InlineData("HSINF", EngineeringUnit.Pound)]
        [InlineData("HSIN1", EngineeringUnit.Kilogram)]
        [InlineData("HSIN2", EngineeringUnit.Kilopascal)]
        public void Streaming_RaisesTheValuesOfThe3BPacketsUntilStopped(string serial, EngineeringUnit unit)
        {
            var measurements = new List<Measurement>();
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            using (var five = new ManualResetEventSlim())
            {
                var stream = (IStreamMeasurements)sensor;
                // The handler runs on the driver's thread, so the list is locked both here and in
                // the test body. The event is set once at least five values have arrived, whatever
                // the batch sizes.
                stream.MeasurementsAvailable += (s, e) => { lock (measurements) { measurements.AddRange(e.Measurements); if (measurements.Count >= 5) five.Set(); } };

                stream.StartStreaming();
                Assert.True(stream.IsStreaming);
                // While streaming, a text reading is refused with InvalidOperationException, so
                // its reply cannot mix with packets on the port.
                Assert.Throws<InvalidOperationException>(() => sensor.GetMeasurement());
                // Fails the test if fewer than five values arrive within 5 seconds.
                Assert.True(five.Wait(TimeSpan.FromSeconds(5)));
                stream.StopStreaming();

                Assert.False(stream.IsStreaming);
                int count;
                // The count is taken after StopStreaming, so the later check can prove that no
                // event fires after stopping.
                lock (measurements) count = measurements.Count;
                // After PS the device answers text commands again.
                Assert.Equal(unit, sensor.GetMeasurement().UnitOfMeasure);
                // No measurements arrived after stopping, even while the text reading used the
                // port.
                lock (measurements) Assert.Equal(count, measurements.Count);
            }

            // Every value must decode to the same reading, so a packet misparsed around its
            // escaped byte shows up here.
            Assert.All(measurements, m => Assert.Equal(21.25, m.Value));
            Assert.All(measurements, m => Assert.Equal(unit, m.UnitOfMeasure));
        }

        // B answers one packet: AA 3B 00 00 AA AA 42 is 85.0.
        [Theory]
        [InlineData("HSPX2")]
        [InlineData("HSPX3")]
        [InlineData("HSLC1")]
        [InlineData("HSINF")]
        [InlineData("HSIN1")]
        [InlineData("HSIN2")]
        public void FullPrecisionReading_ParsesTheBPacket(string serial)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                dynamic d = sensor;
                // Inline drivers name this call GetFullPrecisionMeasurement and the others
                // GetFullPrecisionPressure. Dynamic dispatch reaches either one, and the result is
                // converted to float.
                float value = sensor is UsbInlineSensorD2xx ? d.GetFullPrecisionMeasurement() : d.GetFullPrecisionPressure();
                Assert.Equal(85.0f, value);
            }
        }

        // Their B packet ends in a doubled AA: the value bytes are 00 00 00 AA, or on the inline
        // ones four escaped AA bytes, then CR LF ">": 13 bytes, more than the 10-byte buffer.
        [Theory]
        [InlineData("HSFT2", (byte)0x00)]
        [InlineData("HSFT3", (byte)0x00)]
        [InlineData("HTLC2", (byte)0x00)]
        [InlineData("HUINF", (byte)0xAA)]
        [InlineData("HUIN1", (byte)0xAA)]
        [InlineData("HUIN2", (byte)0xAA)]
        public void FullPrecisionReading_ParsesAPacketEndingInADoubledAA(string serial, byte lead)
        {
            using (var sensor = SensorDevices.Open<IUsbSensor>(serial))
            {
                dynamic d = sensor;
                float value = sensor is UsbInlineSensorD2xx ? d.GetFullPrecisionMeasurement() : d.GetFullPrecisionPressure();
                // The expected float is built from the same four value bytes the device sends, so
                // the check compares decoded bytes rather than a literal number.
                Assert.Equal(BitConverter.ToSingle(new byte[] { lead, lead, lead, 0xAA }, 0), value);
            }
        }

        // HTLC1's B reply stops one byte short of its packet (AA 3B AA AA 00 00): no reading.
        [Fact]
        public void FullPrecisionReading_WaitsForTheWholePacket()
        {
            // A truncated reply surfaces as SensorException rather than as a value parsed from
            // partial bytes.
            using (var sensor = SensorDevices.Open<LC411HighSpeedUsbSensorD2xx>("HTLC1"))
                Assert.Throws<SensorException>(() => sensor.GetFullPrecisionPressure());
        }
    }
}
