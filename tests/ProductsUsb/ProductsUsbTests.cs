/*
 * Drives each Peldenor.Products.Usb driver class against the devices listed in tests/devices.txt,
 * covering detection, initialization, polled reads, settings that persist on the device, streamed
 * readings, replies that fail to parse, culture, and recovery after a failed Initialize. Each
 * class is found through its static DetectDevices; reflection and dynamic reach members that
 * UsbDriverBase does not declare, so one theory can cover several classes. A driver is initialized
 * before it is read, and every test disposes its drivers so the devices are free for the next
 * detection. SettingsWrittenAreReadBack changes the stored settings and restores them at its end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldenor.IO.D2xx;
using Peldenor.Products.Usb;
using Xunit;

namespace Peldenor.Tests.ProductsUsb
{
    // Peldenor.Products.Usb's jobs through the ftd2xx stand-in: the devices are in tests/devices.txt.
    public class ProductsUsbTests
    {
        /// <summary>
        /// DetectDevices is looked up by name and invoked as a static method with a null target;
        /// its result is cast to a sequence of the base class.
        /// </summary>
        private static IEnumerable<UsbDriverBase> Detect(Type product)
        {
            return (IEnumerable<UsbDriverBase>)product.GetMethod("DetectDevices").Invoke(null, null);
        }

        /// <summary>
        /// First throws InvalidOperationException if nothing was detected; the caller disposes the
        /// initialized driver.
        /// </summary>
        private static T Open<T>(IEnumerable<T> found) where T : UsbDriverBase
        {
            T device = found.First();
            device.Initialize();
            return device;
        }

        [Theory]
        [InlineData(typeof(IRUsb), "IR-USB 1.10", "ReadTemperatureCelsius", 25.5)]
        [InlineData(typeof(RHUsb), "RH-USB 2.20", "ReadRelativeHumidity", 45.2)]
        [InlineData(typeof(TJUsb), "TJ-USB 3.01", "ReadTemperatureFahrenheit", 214.25)]
        [InlineData(typeof(UtcUsb), "UTC-USB 1.40", "ReadAmbientTemperatureFahrenheit", 70.2)]
        [InlineData(typeof(PX409Usb), "PX409-USB 2.03", "ReadPressure", 14.696)]
        [InlineData(typeof(PX409Usbh), "PX409-USBH 3.10", "ReadPressure", 250.5)]
        [InlineData(typeof(LC411Usbh), "LC411-USBH 1.07", "ReadLoad", 12.75)]
        public void DetectOpenAndRead(Type product, string firmware, string read, double expected)
        {
            using (UsbDriverBase device = Detect(product).First())
            {
                device.Initialize();
                // FirmwareName, FirmwareVersion and the events belong to the concrete class, so
                // dynamic resolves them at run time.
                dynamic d = device;

                // For example "TJ-USB" + " " + "3.01" gives "TJ-USB 3.01".
                Assert.Equal(firmware, d.FirmwareName + " " + d.FirmwareVersion);
                // The cast unboxes the result of Invoke, so each read method must return exactly
                // double.
                Assert.Equal(expected, (double)product.GetMethod(read).Invoke(device, null));
            }
        }

        [Fact]
        public void InitializeReadsEnqDetails()
        {
            using (var tj = Open(TJUsb.DetectDevices()))
            using (var px = Open(PX409Usb.DetectDevices()))
            using (var lc = Open(LC411Usbh.DetectDevices()))
            {
                Assert.Equal("TJ123456", tj.SerialNumber);
                // Units and Range are set by Initialize from the device's reply, not by the
                // driver.
                Assert.Equal("psi", px.Units);
                Assert.Equal("0 to 100 psi", px.Range);
                Assert.Equal("LC-778899", lc.SerialNumber);
                Assert.Equal("lbs", lc.Units);
            }
        }

        [Fact]
        public void SettingsWrittenAreReadBack()
        {
            using (var ir = Open(IRUsb.DetectDevices()))
            using (var utc = Open(UtcUsb.DetectDevices()))
            using (var px = Open(PX409Usbh.DetectDevices()))
            {
                Assert.Equal(0.95, ir.Emissivity);
                Assert.Equal(UtcUsb.ThermocoupleType.K, utc.TCType);

                // 0.904 reads back as 0.9; the device later echoes "E = 0.90", so emissivity is
                // kept to two decimals.
                ir.Emissivity = 0.904;
                ir.IirFilter = 7;
                utc.TCType = UtcUsb.ThermocoupleType.J;
                utc.MovingAverageFilter = 12;
                px.SampleRate = PX409Usbh.Rate.Sps80;
                px.BoxcarFilter = 20;

                Assert.Equal(0.9, ir.Emissivity);
                Assert.Equal(PX409Usbh.Rate.Sps80, px.SampleRate);
                // Choosing Sps80 also sets the port's read timeout to 1500 ms.
                Assert.Equal(1500, px.Port.ReadTimeout);
            }

            // New driver instances are opened here, so the values checked come from the devices
            // and not from fields of the first instances.
            using (var ir = Open(IRUsb.DetectDevices()))
            using (var utc = Open(UtcUsb.DetectDevices()))
            using (var px = Open(PX409Usbh.DetectDevices()))
            {
                Assert.Equal(0.9, ir.Emissivity);
                Assert.Equal(7, ir.IirFilter);
                Assert.Equal(UtcUsb.ThermocoupleType.J, utc.TCType);
                Assert.Equal(12, utc.MovingAverageFilter);
                Assert.Equal(PX409Usbh.Rate.Sps80, px.SampleRate);
                Assert.Equal(20, px.BoxcarFilter);

                // Back to the device file's values for the other tests.
                ir.Emissivity = 0.95;
                // The PX409-USBH's boxcar 8 restored here is the value
                // InitializeReadsBoxcarFilterAndSampleRate expects.
                ir.IirFilter = 2;
                utc.TCType = UtcUsb.ThermocoupleType.K;
                utc.MovingAverageFilter = 5;
                px.SampleRate = PX409Usbh.Rate.Sps160;
                px.BoxcarFilter = 8;
            }
        }

        // The streams: PX409-USBH sends 00 00 AA 42 (85.0f) with its AA escaped, LC411-USBH 12.5f.
        [Theory]
        [InlineData(typeof(PX409Usbh), "ReadPressure", 85.0, 250.5)]
        [InlineData(typeof(LC411Usbh), "ReadLoad", 12.5, 12.75)]
        public void StreamingRaisesReadingsReceived(Type product, string read, double streamed, double polled)
        {
            using (UsbDriverBase device = Detect(product).First())
            {
                device.Initialize();
                dynamic d = device;
                // Readings arrive on another thread, so they go into a BlockingCollection, and
                // TryTake waits up to 3 seconds for each one.
                var readings = new BlockingCollection<double>();
                // A lambda cannot convert to a dynamic type, so the handler is wrapped in an
                // explicitly typed EventHandler; it adds each reading of a batch.
                d.ReadingsReceived += new EventHandler<ReadingsReceivedEventArgs>((s, e) =>
                {
                    foreach (double reading in e.Readings)
                    {
                        readings.Add(reading);
                    }
                });

                d.StartStreaming();
                Assert.True(readings.TryTake(out double first, 3000));
                Assert.True(readings.TryTake(out double second, 3000));
                Assert.True(d.IsStreaming);
                // A polled read during streaming throws InvalidOperationException, which
                // reflection wraps in TargetInvocationException.
                var busy = Assert.Throws<System.Reflection.TargetInvocationException>(() => product.GetMethod(read).Invoke(device, null));
                Assert.IsType<InvalidOperationException>(busy.InnerException);
                d.StopStreaming();

                Assert.False(d.IsStreaming);
                // Both readings equal the streamed value, for example 85.0 rather than the polled
                // 250.5, so they came from the stream.
                Assert.Equal(streamed, first);
                Assert.Equal(streamed, second);
                // Once streaming stops, a polled read works again and gives the polled value.
                Assert.Equal(polled, (double)product.GetMethod(read).Invoke(device, null));
            }
        }

        [Fact]
        public void OnlyFreeDevicesWithTheClassDescriptionAreDetected()
        {
            // Other parts' tests add "USB Pressure" devices of their own; "USB Pressure Gauge" matches no class.
            var pressure = PX409Usb.DetectDevices().Select(d => d.UsbSerialNumber).ToArray();
            // Detection returns PX000001 but leaves out PX000099.
            Assert.Contains("PX000001", pressure);
            Assert.DoesNotContain("PX000099", pressure);

            // Holding RH000001 open through a raw FtdiDevice makes it busy, so RHUsb detection
            // skips it but still finds RH000002.
            using (var held = new FtdiDevice { DeviceInfo = FtdiDevice.GetListOfDevices().Single(d => d.SerialNumber == "RH000001") })
            {
                held.Open();
                var humidity = RHUsb.DetectDevices().Select(d => d.UsbSerialNumber).ToArray();
                Assert.Contains("RH000002", humidity);
                Assert.DoesNotContain("RH000001", humidity);
            }
        }

        [Fact]
        public void ReplyThatDoesNotParseThrowsFormatException()
        {
            // A driver that was never initialized refuses to read.
            Assert.Throws<InvalidOperationException>(() => new RHUsb().ReadRelativeHumidity());

            using (var rh = Open(RHUsb.DetectDevices().Where(d => d.UsbSerialNumber == "RH000002")))
            {
                // Only the humidity reply of RH000002 fails to parse; its temperature reply of
                // 23.1 still reads, so the error applies to one reply and not to the whole device.
                Assert.Throws<FormatException>(() => rh.ReadRelativeHumidity());
                Assert.Equal(23.1, rh.ReadTemperatureCelsius());
            }
        }

        // A detected device is initialized through its COM port, which the driver keeps busy
        // while the D2XX handle is open.
        [Fact]
        public void DeviceCanBeInitializedWhileDetectionGoesOn()
        {
            // ToList ends the enumeration before any Initialize; each device is then opened over
            // its COM port.
            var devices = TJUsb.DetectDevices().ToList();
            Assert.NotEmpty(devices);
            foreach (var tj in devices)
            {
                // Each driver is disposed before the next one is initialized.
                using (tj)
                {
                    tj.Initialize();
                    Assert.Equal("TJ-USB", tj.FirmwareName);
                }
            }
        }

        // Initialize reads the device's boxcar filter and sample rate (not the defaults).
        [Theory]
        [InlineData(typeof(PX409Usbh), 8, 5)]
        [InlineData(typeof(LC411Usbh), 4, 6)]
        public void InitializeReadsBoxcarFilterAndSampleRate(Type product, int boxcar, int rate)
        {
            using (UsbDriverBase device = Detect(product).First())
            {
                device.Initialize();
                dynamic d = device;

                // The dynamic values are cast to int, so the sample rate is compared by its
                // numeric value.
                Assert.Equal(boxcar, (int)d.BoxcarFilter);
                Assert.Equal(rate, (int)d.SampleRate);
            }
        }

        // The devices answer with a decimal point, whatever the culture of the program.
        [Fact]
        public void RepliesAndSettingsUseTheDecimalPointUnderACommaCulture()
        {
            // The current culture is saved so that the finally block can restore it for the other
            // tests on this thread.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so any parsing or formatting that
            // depends on the culture would break the values below.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var ir = Open(IRUsb.DetectDevices()))
                using (var utc = Open(UtcUsb.DetectDevices()))
                using (var tj = Open(TJUsb.DetectDevices()))
                using (var rh = Open(RHUsb.DetectDevices()))
                using (var px = Open(PX409Usb.DetectDevices()))
                using (var pxh = Open(PX409Usbh.DetectDevices()))
                using (var lc = Open(LC411Usbh.DetectDevices()))
                {
                    Assert.Equal(0.95, ir.Emissivity);
                    Assert.Equal(25.5, ir.ReadTemperatureCelsius());
                    Assert.Equal(662.9, utc.ReadTemperatureFahrenheit());
                    Assert.Equal(70.2, utc.ReadAmbientTemperatureFahrenheit());
                    Assert.Equal(71.6, tj.ReadAmbientTemperatureFahrenheit());
                    Assert.Equal(45.2, rh.ReadRelativeHumidity());
                    Assert.Equal(14.696, px.ReadPressure());
                    Assert.Equal(250.5, pxh.ReadPressure());
                    Assert.Equal(12.75, lc.ReadLoad());

                    ir.Emissivity = 0.9;
                    // The raw query "E" shows what the device stored: the reply is "E = 0.90", and
                    // ReadTo then consumes the prompt.
                    ir.Port.WriteLine("E");
                    Assert.Equal("E = 0.90", ir.Port.ReadLine());
                    ir.Port.ReadTo(">");
                    // Emissivity is set back to 0.95, the device file's value.
                    ir.Emissivity = 0.95;
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // A device query that times out during Initialize leaves the port closed, so the driver
        // can be initialized again (here on the right port).
        [Fact]
        public void FailedInitializeClosesThePort()
        {
            // This driver is not detected; Initialize is given a COM port name directly.
            using (var utc = new UtcUsb())
            {
                // Querying COM33 for TCTYPE times out, so Initialize throws and the driver stays
                // uninitialized.
                Assert.Throws<TimeoutException>(() => utc.Initialize("COM33"));   // the TJ-USB: no TCTYPE
                Assert.False(utc.IsInitialized);

                // The same instance can initialize on COM34, because the failed attempt closed
                // COM33.
                utc.Initialize("COM34");
                Assert.Equal("UTC-USB", utc.FirmwareName);
            }
        }
    }
}
