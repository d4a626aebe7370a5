/*
 * Contract for a disposable sensor that is initialized, read for measurements, then closed.
 */
using System;
using Peldenor.Cake.Measures;

namespace Peldenor.Cake.Sensors
{
    public interface ISensor : IDisposable
    {
        string Identifier { get; }
        bool IsInitialized { get; }
        void Initialize();
        void Close();
        Measurement GetMeasurement();
    }
}
