using System;
using System.Linq;
using System.Threading.Tasks;
using Peldenor.IO.D2xx;
using Xunit;

namespace Peldenor.Tests.D2xx
{
    public class FtdiDeviceCloseTests
    {
        // Peldenor.Cake's detection opens and closes every device on each scan: a close that comes at any
        // point of the receive-event thread's loop ends it.
        [Fact]
        public void CloseRightAfterOpenNeverHangs()
        {
            var info = FtdiDevice.GetListOfDevices().Single(d => d.SerialNumber == "HSRH");
            var cycles = Task.Run(() =>
            {
                for (int i = 0; i < 20000; i++)
                    using (var device = new FtdiDevice { DeviceInfo = info })
                        device.Open();
            });
            Assert.True(cycles.Wait(TimeSpan.FromSeconds(30)));
        }
    }
}
