/*
 * Carries one decoded batch to ReadingsReceived handlers. The constructor copies the sequence, so
 * later changes to the source are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldenor.Products.Usb
{
    public class ReadingsReceivedEventArgs : EventArgs
    {
        List<double> readings;

        public ReadingsReceivedEventArgs(IEnumerable<double> readings) : base()
        {
            this.readings = readings.ToList();
        }

        public IEnumerable<double> Readings { get { return readings; } }
    }
}
