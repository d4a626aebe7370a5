using System.Collections.Generic;
using System.Threading.Tasks;


namespace Peldenor.UsbhInlineCalibrationWizard.Services
{
    using System;



    /// <summary>
    /// Api for the UsbhInline wizard.
    /// </summary>
    public interface IUsbhInlineService
    {
        #region Properties

        /// <summary>
        /// Gets the log file path.
        /// </summary>
        string LogFilePath { get; }
        #endregion

        #region Methods

        /// <summary>
        /// detect sensor and add added to collection.
        /// </summary>
        /// <returns>
        /// list of detected sensor by diff com ports
        /// </returns>
        IEnumerable<DetectedSensorInfo> DetectSensors();

        /// <summary>
        /// Read configuration from connected sensor.
        /// </summary>
        /// <param name="sensor">sensor info</param>
        /// <returns>inline sensor configuration data</returns>
        InlineSensorConfiguration ReadInlineSensorConfiguration(DetectedSensorInfo sensor);

        /// <summary>
        /// Gets the counts from the temperature sensor.
        /// </summary>
        /// <param name="sensorInfo">Info about the device.</param>
        /// <returns>counts</returns>
        int ReadCounts(DetectedSensorInfo sensorInfo);

        /// <summary>
        /// Gets the gain applied property from the temperature sensor.
        /// </summary>
        /// <param name="sensorInfo">Info about the device.</param>
        /// <returns>value</returns>
        int ReadGainApplied(DetectedSensorInfo sensorInfo);

        /// <summary>
        /// Writes the gain applied property on the temperature sensor.
        /// </summary>
        /// <param name="sensorInfo">Info about the device</param>
        /// <param name="value">Value to gain applied property to.</param>
        void WriteGainApplied(DetectedSensorInfo sensorInfo, int value);

        /// <summary>
        /// Write the configuration to the connected sensor.
        /// </summary>
        /// <param name="sensor">Detected sensor info</param>
        /// <param name="configuration">inline sensor config to write</param>
        /// <param name="progressChangedEventHandler">Action to recieve out side of this process.</param>
        /// <param name="writeToLog">True to write the log to the device.</param>
        Task WriteInlineSensorConfiguration(
            DetectedSensorInfo sensor,
            InlineSensorConfiguration configuration,
            Action<int, string> progressChangedEventHandler,
            bool writeToLog);

        #endregion
    }
}
