using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Peldenor.UsbhInlineCalibrationWizard.Resources;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Peldenor.UsbhInlineCalibrationWizard.Services.Design
{
    /// <summary>
    /// Design time version of the service
    /// </summary>
    public class UsbhInlineService : IUsbhInlineService
    {
        /// <summary>
        /// Path where log files are written to
        /// </summary>
        public string LogFilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldenor", "USBH Application", "usbh_inline_wizard.log"); }
        }

        /// <summary>
        /// Kept per instance so a written gain is what ReadGainApplied returns later, with 128
        /// before any write.
        /// </summary>
        int gainApplied = 128;

        /// <summary>
        /// Detects any valid USBH-Inline sensors that might be attached
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DetectedSensorInfo> DetectSensors()
        {
            // A single fixed sensor, so design views show the one-sensor state.
            return new List<DetectedSensorInfo>(){ new DetectedSensorInfo(){SerialNumber="000001", Description="USBH Inline", PortName = "COM04"}};
        }

        /// <summary>
        /// Reads the inline sensor configuration
        /// </summary>
        /// <param name="sensorInfo"></param>
        /// <returns></returns>
        public InlineSensorConfiguration ReadInlineSensorConfiguration(DetectedSensorInfo sensorInfo)
        {
            // Ratiometric outputs are set before any factory values, so the stored counts come
            // from the conversion with zero factory data.
            return new InlineSensorConfiguration()
                {
                    FirmwareDescription = new FirmwareDescription() { Name = "USBIN1", Version = "14.0820" },
                    UserSensorLowScale = 0,
                    UserSensorHighScale = 100,
                    UserSensorScaleUnitOfMeasure = "lb",
                    UserSensorLowOutputRatiometric = 0,
                    UserSensorHighOutputRatiometric = 3,
                    UserSensorLowOutputScaleValue = 0,
                    UserSensorHighOutputScaleValue = 100
                };
        }

        /// <summary>
        /// Reads the raw counts from the sensor
        /// </summary>
        /// <param name="sensorInf"></param>
        /// <returns></returns>
        public int ReadCounts(DetectedSensorInfo sensorInf)
        {
            return 4000000;
        }

        /// <summary>
        /// Reads the gain applied to the circuit
        /// </summary>
        /// <param name="sensorInf"></param>
        /// <returns></returns>
        public int ReadGainApplied(DetectedSensorInfo sensorInf)
        {
            return gainApplied;
        }

        /// <summary>
        /// Writes the gain value
        /// </summary>
        /// <param name="sensorInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public void WriteGainApplied(DetectedSensorInfo sensorInfo, int value)
        {
            gainApplied = value;
        } 

        public Task WriteInlineSensorConfiguration(DetectedSensorInfo sensorInfo, InlineSensorConfiguration configuration, Action<int, string> progressAction, bool writeToLog)
        {
            // An already-started no-op task, so callers that wait or continue on it finish at
            // once, with no progress reported.
            var task = new Task(() => { });
            task.Start();
            return task;
        }
    }
}
