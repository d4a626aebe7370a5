/*
 * Exercises FtdiDevice against the "D2XX Test Device" with serial D2X00001: enumeration, line and
 * binary reads, the DataReceived event, EEPROM writes, write and read timeouts, versions, port
 * cycling, and opening a device that is not listed. Most tests open the device through
 * OpenTestDevice, which sets every serial setting before Open so the driver gets them when the
 * port opens. Each test disposes the device with using so that the next test can open the same
 * serial number again.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Peldenor.IO.D2xx;
using Xunit;

namespace Peldenor.Tests.D2xx
{
    // Peldenor.IO.D2xx's device jobs through the ftd2xx stand-in: "D2XX Test Device" in tests/devices.txt
    // (115200 baud: bytes written at another rate are dropped).
    public class FtdiDeviceJobTests
    {
        /// <summary>
        /// Single throws if this serial number is missing from the device list or appears in it
        /// more than once.
        /// </summary>
        private const string Serial = "D2X00001";

        private static FtdiDevice OpenTestDevice()
        {
            // 115200 baud is required, because the device drops bytes sent at any other rate; the
            // CRLF NewLine matches the line ends of its replies.
            var device = new FtdiDevice
            {
                DeviceInfo = FtdiDevice.GetListOfDevices().Single(d => d.SerialNumber == Serial),
                BaudRate = 115200, DataBits = 8, Parity = Parity.None, StopBits = StopBits.One,
                ReadTimeout = 1000, NewLine = "\r\n",
            };
            device.Open();
            // The caller owns the opened device and must dispose it.
            return device;
        }

        [Fact]
        public void GetListOfDevicesGivesTheDevices()
        {
            var info = FtdiDevice.GetListOfDevices().Single(d => d.SerialNumber == Serial);

            Assert.Equal("D2XX Test Device", info.Description);
            Assert.Equal(0x2001, info.LocationId);
            Assert.Equal(FTDeviceType.Device232R, info.DeviceType);
            Assert.Equal(0x0403, info.VendorId);
            Assert.Equal(0x6001, info.ProductId);
            // The device is not held open here, so the flag is false; the next test checks that it
            // turns true while the device is open.
            Assert.False(info.IsOpenedInAnotherProcess);
        }

        [Fact]
        public void OpenWriteLineThenReadLineAndReadTo()
        {
            using (var device = OpenTestDevice())
            {
                // While this test holds the device, enumeration reports a device as opened
                // elsewhere.
                Assert.Contains(FtdiDevice.GetListOfDevices(), d => d.IsOpenedInAnotherProcess);

                device.WriteLine("PING");
                Assert.Equal("PONG", device.ReadLine());
                // The device's ">" prompt follows straight after the reply line, so ReadTo returns
                // the empty text before it; consuming the prompt keeps the next ReadLine aligned
                // with the next reply.
                Assert.Equal("", device.ReadTo(">"));

                device.WriteLine("ECHO 42");
                Assert.Equal("ECHO = 42", device.ReadLine());
                device.ReadTo(">");

                // The default, infinite read timeout waits for the whole line.
                device.ReadTimeout = Timeout.Infinite;
                device.WriteLine("PING");
                Assert.Equal("PONG", device.ReadLine());
                device.ReadTo(">");
            }
        }

        [Fact]
        public void ReadGivesBinaryBytes()
        {
            using (var device = OpenTestDevice())
            {
                device.WriteLine("BIN");
                var buffer = new byte[5];
                // Read may return fewer bytes than requested, so count accumulates until all 5
                // bytes have arrived.
                int count = 0;
                while (count < buffer.Length)
                {
                    count += device.Read(buffer, count, buffer.Length - count);
                }

                // The expected bytes include 0x00, 0xFF and 0x80, so the read path must pass raw
                // bytes through unchanged.
                Assert.Equal(new byte[] { 0x01, 0x02, 0xFF, 0x00, 0x80 }, buffer);
            }
        }

        [Fact]
        public void DataReceivedFiresWhenTheDeviceAnswers()
        {
            using (var device = OpenTestDevice())
            using (var received = new ManualResetEventSlim())
            {
                // The handler only sets the event, because it may run on another thread; the test
                // waits up to 3 seconds for it.
                device.DataReceived += (s, e) => received.Set();
                device.WriteLine("PING");

                Assert.True(received.Wait(3000));
                Assert.Equal("PONG", device.ReadLine());
                device.ReadTo(">");

                // Still fired after a wait of the stream's own.
                ((FtdiStream)device.BaseStream).WaitForBytes(TimeSpan.FromMilliseconds(50));
                // Resetting the event before the second PING means that the following Wait can
                // only succeed on a new firing.
                received.Reset();
                device.WriteLine("PING");
                Assert.True(received.Wait(3000));
            }
        }

        [Fact]
        public void WriteEepromChangesWhatReadEepromGives()
        {
            using (var device = OpenTestDevice())
            {
                // ReadEeprom returns a general type; IsType both checks that the result is the
                // 232R variant and casts it.
                var eeprom = Assert.IsType<FT232REeprom>(device.ReadEeprom());
                Assert.Equal(Serial, eeprom.SerialNumber);
                Assert.Equal(0x0403, eeprom.VendorId);

                eeprom.Description = "Renamed sensor";
                eeprom.MaxPower = 250;
                // The flag is toggled rather than set, so the write shows a change whatever value
                // the device held before.
                eeprom.InvertRequestToSend = !eeprom.InvertRequestToSend;
                eeprom.Cbus2MuxControl = FT232RCBusOption.PowerOn;
                device.WriteEeprom(eeprom);

                var again = Assert.IsType<FT232REeprom>(device.ReadEeprom());
                Assert.Equal("Renamed sensor", again.Description);
                Assert.Equal(250, again.MaxPower);
                Assert.Equal(eeprom.InvertRequestToSend, again.InvertRequestToSend);
                Assert.Equal(FT232RCBusOption.PowerOn, again.Cbus2MuxControl);
                // A field that was not edited, the serial number, must survive the write.
                Assert.Equal(Serial, again.SerialNumber);
            }
        }

        [Fact]
        public void WriteTheDeviceTakesOnlyInPartTimesOut()
        {
            using (var device = OpenTestDevice())
            {
                // The device takes 64 bytes of a write (txmax in tests/devices.txt).
                device.WriteTimeout = 100;
                // 98 'A' plus CRLF makes 100 bytes, which is more than the 64 the device takes, so
                // the 100 ms write timeout runs out.
                Assert.Throws<TimeoutException>(() => device.WriteLine(new string('A', 98)));
                device.WriteLine();   // ends the part it took, which it does not answer
            }
        }

        [Fact]
        public void LibraryAndDriverVersions()
        {
            // The library version is static and needs no open device; only the major version is
            // checked.
            Assert.True(FtdiDevice.GetLibraryVersion().Major >= 3);
            using (var device = OpenTestDevice())
            {
                // DriverVersion is read on an open device, and the test compares its string form.
                Assert.Equal("2.8.12", device.DriverVersion.ToString());
            }
        }

        [Fact]
        public void CyclePortWithReconnectOpensAgain()
        {
            using (var device = OpenTestDevice())
            {
                // Passing true asks for a reconnect; the device must then be open again and answer
                // PING on the new connection.
                device.CyclePort(true);

                Assert.True(device.IsOpen);
                device.WriteLine("PING");
                Assert.Equal("PONG", device.ReadLine());
            }
        }

        [Fact]
        public void OpeningAnAbsentDeviceThrowsFtdiException()
        {
            // A default FtdiDeviceInfo matches no listed device, so Open fails with the library's
            // own exception.
            var device = new FtdiDevice { DeviceInfo = new FtdiDeviceInfo() };

            Assert.Throws<FtdiException>(() => device.Open());
        }

        [Fact]
        public void ReadWithNothingToReadTimesOut()
        {
            using (var device = OpenTestDevice())
            {
                // A short 200 ms timeout keeps the test fast; both a byte Read and ReadLine must
                // throw TimeoutException rather than return nothing.
                device.ReadTimeout = 200;
                Assert.Throws<TimeoutException>(() => device.Read(new byte[1], 0, 1));
                Assert.Throws<TimeoutException>(() => device.ReadLine());
            }
        }
    }
}
