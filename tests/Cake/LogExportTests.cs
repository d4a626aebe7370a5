/*
 * Logs two real sensors for each test and exports the logs as CSV and as Excel, checking the
 * layout cell by cell. The constructor starts the channels and logs, waits for enough readings and
 * stops logging. Dispose tears everything down and deletes the export file. xUnit builds a new
 * instance for each test, so each test gets fresh logs and its own export path. The last test
 * removes one log file to make the export fail, then checks that no log file stays open.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OfficeOpenXml;
using Peldenor.Cake.Channels;
using Peldenor.Cake.Sensors.Usb;
using Xunit;

namespace Peldenor.Tests.Cake
{
    /// <summary>
    /// The desktop program's CSV and Excel exports of two logged channels: the PX409-USB "CAKE0001" (10 psi, polled)
    /// and the PX409-USBH "CAKE0002" (12.5 psi, streamed) with a process factor of 2.
    /// </summary>
    public class LogExportTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so both sensors are open before the
        /// channels are built on them.
        /// </summary>
        readonly PX409UsbSensorD2xx polledSensor = SensorChannelTests.OpenSensor<PX409UsbSensorD2xx>("CAKE0001");
        readonly PX409HighSpeedUsbSensorD2xx streamedSensor = SensorChannelTests.OpenSensor<PX409HighSpeedUsbSensorD2xx>("CAKE0002");
        readonly SensorChannel polled, streamed;
        readonly LogChannel polledLog, streamedLog;
        /// <summary>
        /// A new random name for each instance, so tests do not share an export file.
        /// </summary>
        readonly string exportPath = Path.Combine(Path.GetTempPath(), "cake-export-" + Guid.NewGuid().ToString("N"));

        public LogExportTests()
        {
            polled = new SensorChannel(polledSensor);
            streamed = new SensorChannel(streamedSensor);
            // With the factor, the streamed readings become 25 and the export shows "psi G*" and a
            // scalar of 2.
            streamed.Configuration.ProcessFactor = 2;
            polledLog = new LogChannel(polled);
            streamedLog = new LogChannel(streamed);
            polled.StartListening();
            streamed.StartListening();
            polledLog.StartLogging();
            streamedLog.StartLogging();
            // The polled sensor reads about once a second, the streamed one every 10 ms. The
            // layout checks below expect the streamed log to be the longer one and the polled log
            // to hold one reading.
            Assert.True(SpinWait.SpinUntil(() => polledLog.LoggedMeasurementsCount >= 1 && streamedLog.LoggedMeasurementsCount >= 10, TimeSpan.FromSeconds(10)));
            polledLog.StopLogging();
            streamedLog.StopLogging();
        }

        public void Dispose()
        {
            // Logs are disposed before their channels are cleaned up, and the sensors go last.
            // File.Delete does not throw if the export was never written.
            foreach (var log in new[] { polledLog, streamedLog }) log.Dispose();
            foreach (var channel in new[] { polled, streamed }) channel.Cleanup();
            polledSensor.Dispose();
            streamedSensor.Dispose();
            File.Delete(exportPath);
        }

        [Fact]
        public void CsvExportWritesTheHeaderAndBothLogsSideBySide()
        {
            // The second argument is the delimiter.
            var exporter = new DelimitedLogExport(exportPath, ",");
            exporter.Channels.Add(polledLog);
            exporter.Channels.Add(streamedLog);
            exporter.Export();

            string[] lines = File.ReadAllLines(exportPath);
            // Each channel takes two columns, Time then Value. Its title sits in the first column
            // and the second is left blank.
            Assert.Equal("PX409-USB - CAKE0001,,PX409-USBH - CAKE0002,", lines[0]);
            Assert.Equal("Units:,psi G,Units:,psi G*", lines[1]);
            // "none" means no factor is set. The streamed channel shows its factor of 2.
            Assert.Equal("Custom Scalar:,none,Custom Scalar:,2", lines[2]);
            Assert.Equal("Custom Offset:,none,Custom Offset:,none", lines[3]);
            // Start and End read back in the data rows' own format.
            const string format = "yyyy-MM-dd hh:mm:ss.fff tt";
            Assert.Equal(streamedLog.StartTime.Value, DateTime.ParseExact(lines[4].Split(',')[3], format, null), TimeSpan.FromMilliseconds(1));
            Assert.Equal(streamedLog.EndTime.Value, DateTime.ParseExact(lines[5].Split(',')[3], format, null), TimeSpan.FromMilliseconds(1));
            Assert.Equal("Count:," + polledLog.LoggedMeasurementsCount + ",Count:," + streamedLog.LoggedMeasurementsCount, lines[6]);
            // The polled channel reads 10, and the streamed one reads 12.5 × 2 = 25.
            Assert.Equal("Low:,10,Low:,25", lines[7]);
            Assert.Equal("High:,10,High:,25", lines[8]);
            Assert.Equal("", lines[9]);
            Assert.Equal("Time,Value,Time,Value", lines[10]);

            // Data starts after the 11 header lines, with one row for each streamed entry, since
            // that log is longer.
            var rows = lines.Skip(11).Select(l => l.Split(',')).ToList();
            Assert.Equal(streamedLog.LoggedMeasurementsCount, rows.Count);
            Assert.Equal("10", rows[0][1]);
            // Once the polled log runs out, its two columns stay empty while the streamed columns
            // go on.
            Assert.Equal(new[] { "", "" }, rows.Last().Take(2));
            Assert.All(rows, r => Assert.Equal("25", r[3]));
            // The streamed channel's first time cell matches its StartTime.
            Assert.Equal(streamedLog.StartTime.Value, DateTime.ParseExact(rows[0][2], format, null), TimeSpan.FromMilliseconds(1));
        }

        [Fact]
        public void ExcelExportWritesTheSameLayoutWithFormattedValues()
        {
            var exporter = new ExcelLogExporter(exportPath);
            exporter.Channels.Add(polledLog);
            exporter.Channels.Add(streamedLog);
            exporter.Export();

            using (var package = new ExcelPackage(new FileInfo(exportPath)))
            {
                // Excel cells are 1-based, so sheet row r holds what the CSV has on line r − 1.
                var ws = package.Workbook.Worksheets["Log"];
                Assert.Equal("PX409-USBH - CAKE0002", ws.Cells[1, 3].Value);
                Assert.Equal("psi G", ws.Cells[2, 2].Value);
                Assert.Equal("psi G*", ws.Cells[2, 4].Value);
                // The scalar is stored as the number 2, not as text.
                Assert.Equal(2.0, ws.Cells[3, 4].Value);
                Assert.Equal(streamedLog.StartTime.Value, ws.Cells[5, 4].GetValue<DateTime>(), TimeSpan.FromMilliseconds(1));
                // The cell is compared as a double, whatever numeric type it holds.
                Assert.Equal((double)streamedLog.LoggedMeasurementsCount, Convert.ToDouble(ws.Cells[7, 4].Value));
                // Low and High: the number format goes on the value's own cell, not on the next label.
                foreach (int row in new[] { 8, 9 })
                {
                    Assert.Equal(new object[] { "Low:", "High:" }[row - 8], ws.Cells[row, 3].Value);
                    Assert.Equal(25.0, ws.Cells[row, 4].Value);
                    Assert.Equal("0.######", ws.Cells[row, 2].Style.Numberformat.Format);
                    Assert.Equal("0.######", ws.Cells[row, 4].Style.Numberformat.Format);
                    Assert.Equal("General", ws.Cells[row, 3].Style.Numberformat.Format);
                }
                // Row 11 holds the column heads, and data starts on row 12.
                Assert.Equal("Value", ws.Cells[11, 4].Value);
                Assert.Equal(10.0, ws.Cells[12, 2].Value);
                // Row 13 of the polled column is empty because the polled log holds a single
                // reading.
                Assert.Null(ws.Cells[13, 2].Value);
                // The last streamed value sits on row 11 + count, and the row after it is empty.
                Assert.Equal(25.0, ws.Cells[11 + streamedLog.LoggedMeasurementsCount, 4].Value);
                Assert.Null(ws.Cells[12 + streamedLog.LoggedMeasurementsCount, 4].Value);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExportThatStopsEarlyLeavesNoLogFileOpen(bool excel)
        {
            // The logs keep their readings in files named after the channel title plus "-log.txt",
            // in this temp folder.
            string logDir = Path.Combine(Path.GetTempPath(), "USBH Application");
            string polledLogFile = Path.Combine(logDir, "PX409-USB - CAKE0001-log.txt");
            // Removing the streamed channel's log file makes the export throw
            // FileNotFoundException.
            File.Delete(Path.Combine(logDir, "PX409-USBH - CAKE0002-log.txt"));

            Assert.Throws<FileNotFoundException>(() =>
            {
                if (excel)
                {
                    var exporter = new ExcelLogExporter(exportPath);
                    exporter.Channels.Add(polledLog);
                    exporter.Channels.Add(streamedLog);
                    exporter.Export();
                }
                else
                {
                    var exporter = new DelimitedLogExport(exportPath, ",");
                    exporter.Channels.Add(polledLog);
                    exporter.Channels.Add(streamedLog);
                    exporter.Export();
                }
            });

            // The files this process holds open, as Linux lists them.
            var open = new DirectoryInfo("/proc/self/fd").GetFiles().Select(fd => { try { return fd.LinkTarget; } catch (IOException) { return null; } });
            // The polled channel's log file must not remain among this process's open files after
            // the failed export.
            Assert.DoesNotContain(polledLogFile, open);
        }
    }
}
