/*
 * Exception for sensor failures; PollingSensor treats it as recoverable, and UsbSensorBaseD2xx
 * wraps FTDI initialization errors in it.
 */
namespace Peldenor.Cake.Sensors {
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class SensorException : Exception {
        public SensorException() { }
        public SensorException(String message) : base(message) { }
        public SensorException(String message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// The serialization constructor pairs with the Serializable attribute.
        /// </summary>
        protected SensorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
