/*
 * Carries one batch of measurements to event handlers, copying the given sequence into a list when
 * the args are built.
 */
namespace Peldenor.Cake.Measures {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class MeasurementsAvailableEventArgs : EventArgs {
        public MeasurementsAvailableEventArgs(IEnumerable<Measurement> measurements) {
            // ToList enumerates the source once here, so later changes to a lazy source do not
            // alter Measurements, and a null argument throws.
            this.Measurements = measurements.ToList();
        }

        public IEnumerable<Measurement> Measurements { get; private set; }
    }
}
