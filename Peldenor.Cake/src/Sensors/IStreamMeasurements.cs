/*
 * Contract for a measurement source that raises MeasurementsAvailable events while streaming,
 * between StartStreaming and StopStreaming calls.
 */
namespace Peldenor.Cake.Sensors
{
    using System;

    using Peldenor.Cake.Measures;

    public interface IStreamMeasurements
    {
        bool IsStreaming
        {
            get;
        }

        event EventHandler<MeasurementsAvailableEventArgs> MeasurementsAvailable;

        void StartStreaming();

        void StopStreaming();
    }
}
