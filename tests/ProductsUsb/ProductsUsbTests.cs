using System.Linq;
using Peldenor.Products.Usb;
using Xunit;

namespace Peldenor.Tests.ProductsUsb
{
    // Devices: tests/devices.txt, served by the ftd2xx stand-in (stubs/with-devices).
    public class ProductsUsbTests
    {
        [Fact]
        public void RHUsb_DetectOpenRead()
        {
            using (var rh = RHUsb.DetectDevices().First())
            {
                rh.Initialize();
                Assert.Equal("RH-USB", rh.FirmwareName);
                Assert.Equal(45.2, rh.ReadRelativeHumidity());
            }
        }
    }
}
