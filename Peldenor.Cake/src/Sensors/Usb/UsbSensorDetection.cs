/*
 * Finds attached FTDI D2XX devices and wraps each recognised one in a sensor object. Candidate
 * drivers are all loaded types tagged with UsbDescriptionAttribute. A device gets the first
 * candidate whose descriptions include its FTDI description, built through a constructor taking
 * FtdiDeviceInfo. Scanning is lazy and runs under a static lock, so concurrent scans are
 * serialized and the lock stays held while a caller iterates. The serial-number methods repeat
 * full scans, sleeping between rounds, until they find their targets or the timeout passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Peldenor.Cake.Sensors.Usb;
using Peldenor.IO.D2xx;

namespace Peldenor.Cake.Sensors.Usb
{
    public class UsbSensorDetection
    {
        /// <summary>
        /// The trace is written at the call, but no scan happens until the returned sequence is
        /// enumerated.
        /// </summary>
        public static IEnumerable<IUsbSensor> DetectSensors(bool waitForVcp = false)
        {
            SensorDiagnostics.SensorSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, "Detecting USB sensors");
            return DetectD2xxUsbSensors(waitForVcp);
        }

        public static IUsbSensor DetectSensorWithSerial(string serialNumber, TimeSpan timeout, bool waitForVcp = false)
        {
            SensorDiagnostics.SensorSource.TraceInformation("Detecting USB sensors with serial = {0}", serialNumber);

            // The timeout is measured on the wall clock. A zero or negative timeout skips the loop
            // entirely and returns null without scanning.
            var start = DateTime.Now;
            IUsbSensor sensor = null;
            while (sensor == null && (DateTime.Now - start < timeout))
            {
                // ToList forces a full scan that builds a sensor object for every recognised
                // device, and only the matching one is kept.
                var sensors = DetectSensors(waitForVcp).ToList();
                sensor = sensors.FirstOrDefault(s => s.UsbSerialNumber == serialNumber);
                if (sensor == null)
                    Thread.Sleep(250);
            }

            if (sensor == null)
                SensorDiagnostics.SensorSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "No USB sensor found with serial = {0}", serialNumber);
            else
                SensorDiagnostics.SensorSource.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, "Found sensor [{0}] with driver [{1}] for serial = {2}", sensor.UsbDescription, sensor.GetType().Name, serialNumber);

            return sensor;
        }

        /// <summary>
        /// As an iterator, this does nothing, not even the trace, until enumerated. Each round
        /// yields at most one sensor, so three present serials take three scans with two 350 sleeps
        /// between them. A serial listed twice is removed once per round and yields a new instance
        /// for the same device each time.
        /// </summary>
        public static IEnumerable<IUsbSensor> DetectSensorsWithSerialNumbers(List<string> serialNumbers, TimeSpan timeout, bool waitForVcp = false)
        {
            SensorDiagnostics.SensorSource.TraceInformation("Detecting USB sensors with serial numbers " + string.Join(",", serialNumbers));

            // Working on a copy leaves the caller's list unchanged.
            var remainingSerialNumbers = new List<string>(serialNumbers);

            var start = DateTime.Now;
            while (remainingSerialNumbers.Count > 0 && (DateTime.Now - start < timeout))
            {
                var sensors = DetectSensors(waitForVcp).ToList();
                var s = sensors.FirstOrDefault(x => remainingSerialNumbers.Contains(x.UsbSerialNumber));
                if (s != null)
                {
                    remainingSerialNumbers.Remove(s.UsbSerialNumber);
                    yield return s;
                }

                if (remainingSerialNumbers.Count > 0)
                    Thread.Sleep(350);
            }

            if (remainingSerialNumbers.Count > 0)
            {
                // Only the serials not found before the timeout are reported.
                SensorDiagnostics.SensorSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "Could not find sensors with serial numbers " + string.Join(",", remainingSerialNumbers));
            }
        }

        internal static IEnumerable<IUsbSensor> DetectD2xxUsbSensors(bool waitForVcp)
        {
            // Because the lock surrounds yield return, it is held from the first MoveNext until
            // enumeration finishes or the enumerator is disposed.
            lock (d2xxDetectLock)
            {
                SensorDiagnostics.SensorSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, "Detecting FTDI D2XX sensors");

                IEnumerable<FtdiDeviceInfo> devices = null;
                try
                {
                    // A listing failure ends the sequence with no sensors instead of throwing.
                    devices = FtdiDevice.GetListOfDevices();
                }
                catch (FtdiException)
                {
                    // no devices
                    yield break;
                }

                // The candidate types are materialized once per scan, so the assembly scan does
                // not repeat for each device.
                var sensorTypes = GetUsbSensorTypes().ToList();

                foreach (var d2xxDevice in devices)
                {
                    Type sensorType = null;
                    // With waitForVcp, a device not open elsewhere is opened briefly and skipped
                    // if it has no port name yet. The using block disposes the test handle even on
                    // continue. If opening throws FtdiException, the device is still matched
                    // below.
                    if (waitForVcp && !d2xxDevice.IsOpenedInAnotherProcess)
                    {
                        using (var vcpPortTestDevice = new FtdiDevice())
                        {
                            try
                            {
                                vcpPortTestDevice.DeviceInfo = d2xxDevice;
                                vcpPortTestDevice.Open();
                                if (string.IsNullOrEmpty(vcpPortTestDevice.PortName))
                                    continue;
                            }
                            catch (FtdiException)
                            {
                            }
                        }
                    }

                    // When several types list the same description, the first one in assembly
                    // enumeration order wins.
                    sensorType = sensorTypes.FirstOrDefault(t => GetD2xxDescriptions(t).Contains(d2xxDevice.Description));
                    if (sensorType != null)
                    {
                        // A tagged type needs a public constructor taking FtdiDeviceInfo and must
                        // implement IUsbSensor; otherwise creation throws or sensor is null and
                        // the trace below throws.
                        var sensor = Activator.CreateInstance(sensorType, new object[] { d2xxDevice }) as IUsbSensor;
                        SensorDiagnostics.SensorSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, "Detected sensor with driver: {0} ({1}) using {2}", d2xxDevice.Description, d2xxDevice.SerialNumber, sensor.GetType().Name);
                        yield return sensor;
                    }
                }
            }
        }

        /// <summary>
        /// A single static lock serializes scans from all callers in the AppDomain.
        /// </summary>
        static object d2xxDetectLock = new object();

        /// <summary>
        /// Scans every loaded assembly, so drivers in assemblies not yet loaded are not found; of an
        /// assembly whose types cannot all load (WPF ones where WPF is missing) the loaded ones count.
        /// </summary>
        public static IEnumerable<Type> GetUsbSensorTypes()
        {
            // Because the attribute is declared Inherited = false, IsDefined matches only classes
            // tagged directly, not their subclasses. The query is lazy and is re-run on each
            // enumeration.
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(
                 assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } },
                 (assembly, type) => new { assembly, type })
                 .Where(a => Attribute.IsDefined(a.type, typeof(UsbDescriptionAttribute)))
                 .Select(a => a.type);
        }

        private static IEnumerable<string> GetD2xxDescriptions(Type type)
        {
            // Returns every description on the type, since AllowMultiple lets one driver claim
            // several device descriptions.
            return type.GetCustomAttributes(typeof(UsbDescriptionAttribute), false).Cast<UsbDescriptionAttribute>().Select(a => a.UsbDescription);
        }
    }
}
